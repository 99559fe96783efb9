using System;
using System.Runtime.Serialization;

namespace AutoMate.Tasks
{
    // The attribute indicating that the class can be serialized as a data contract by the DataContractSerializer 
    [DataContract()]
    [KnownType(typeof(ExecutableBlock))]
    [KnownType(typeof(Region))]
    [KnownType(typeof(Function))]
    public class Comment : BaseStep
    {
        /*
         * This is here because is required to pull the class out of the stream.
         */
        public Comment()
        : this(null) { }

        /// <summary>
        /// Steps created without a parent pass null here through the default constructor, which the
        /// data contract serializer needs.
        /// </summary>
        public Comment(IStepBlock parent)
            : base(parent) { }

        [DataMember()]
        public string Body { get; set; }

        /// <summary>
        /// Exact type match only; a subclass of Comment never compares equal.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            return obj != null
                && obj.GetType() == typeof(Comment)
                && Equals((Comment)obj);
        }

        public Boolean Equals(Comment theOtherComment)
        {
            // Body is compared by value, so two null bodies are equal.
            var returnVal = Body == theOtherComment.Body
                && StepIndex == theOtherComment.StepIndex
                && IsDisabled == theOtherComment.IsDisabled
                && Indentation == theOtherComment.Indentation;

            return returnVal;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Body, StepIndex, IsDisabled, Indentation);
        }
    }
}
