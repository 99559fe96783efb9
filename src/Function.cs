/*
 * Represents a callable block of steps together with its signature: a name, an access level, a
 * return type, a description and an ordered parameter list, all serialized as a data contract with
 * reference tracking. It is the top of the step-block chain, because Parent is null and
 * GetParentFunction returns the function itself. Every required parameter is expected to come
 * before any optional one, and VerifyParameterOrder checks this. Equality compares the signature
 * fields first, then the parameters and steps pairwise in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AutoMate.Tasks
{
    // The attribute indicating that the class can be serialized as a data contract by the DataContractSerializer 
    [DataContract(IsReference = true)]
    [KnownType(typeof(FunctionParameter))]
    [KnownType(typeof(ExecutableBlock))]
    [KnownType(typeof(ExecutableStep))]
    [KnownType(typeof(Comment))]
    [KnownType(typeof(Label))]
    [KnownType(typeof(Region))]
    public class Function : IStepBlock
    {
        /// <summary>
        /// Starts with an empty description and empty lists, so the counting and comparison code
        /// can read them without null checks. Name stays null until it is set.
        /// </summary>
        public Function()
        {
            Description = string.Empty;
            Parameters = new List<FunctionParameter>();
            Steps = new List<IStep>();
        }

        [DataMember()]
        public string Name { get; set; }

        [DataMember()]
        public AccessLevel Accessibility { get; set; }

        [DataMember()]
        public AMVariableType ReturnType { get; set; }

        [DataMember()]
        public string Description { get; set; }

        [DataMember()]
        public List<FunctionParameter> Parameters { get; set; }

        public int RequiredParameterCount
        {
            // Counts the parameters not marked optional. An empty list gives zero.
            get { return Parameters.Count(o => !o.IsOptional); }
        }

        public bool ParameterOrderIsValid
        {
            get { return VerifyParameterOrder(); }
        }


        /// <summary>
        /// Scans the parameters in order and stops at the first required parameter that follows an
        /// optional one. Example: required, optional, required returns false at the third
        /// parameter. An empty list is valid.
        /// </summary>
        public bool VerifyParameterOrder()
        {
            bool optionalFound = false;
            bool isValid = true;
            for (int i = 0; i < Parameters.Count && isValid; i++)
            {
                if (!Parameters[i].IsOptional && optionalFound)
                {
                    isValid = false;
                }
                else if (Parameters[i].IsOptional)
                {
                    optionalFound = true;
                }
            }
            return isValid;
        }

        [DataMember()]
        public List<IStep> Steps { get; set; }

        //Returns the step at the last position or null if the list is empty.
        public IStep LastStep
        {
            get { return Steps.Count > 0 ? Steps[Steps.Count - 1] : null; }
        }


        /// <summary>
        /// Always null, because a function is the outermost block.
        /// </summary>
        public IStepBlock Parent
        {
            get
            {
                return null;
            }
        }

        [DataMember()]
        public int Indentation
        {
            get;
            set;
        }

        public Function GetParentFunction()
        {
            return this;
        }


        public override Boolean Equals(Object obj)
        {
            return obj != null
                && obj.GetType() == typeof(Function)
                && Equals((Function)obj);
        }


        /// <summary>
        /// Short-circuits at the first difference. Name and Description are compared
        /// case-sensitively, and Parameters and Steps must match element by element in the same
        /// order, each through its own Equals.
        /// </summary>
        public Boolean Equals(Function theOtherFunction)
        {
            var returnVal = this.Name == theOtherFunction.Name
                && this.Description == theOtherFunction.Description
                && this.ReturnType == theOtherFunction.ReturnType
                && this.Accessibility == theOtherFunction.Accessibility;

            if (returnVal)
            {
                returnVal = Parameters.Count == theOtherFunction.Parameters.Count;
                for (var i = 0; i < Parameters.Count && returnVal; i++)
                {
                    returnVal = Parameters[i].Equals(theOtherFunction.Parameters[i]);
                }
            }

            if (returnVal)
            {
                returnVal = Steps.Count == theOtherFunction.Steps.Count;
                for (var i = 0; i < Steps.Count && returnVal; i++)
                {
                    returnVal = Steps[i].Equals(theOtherFunction.Steps[i]);
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Hashes only the signature fields, so functions that differ only in their parameters or
        /// steps can share a hash while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Description, ReturnType, Accessibility);
        }
    }
}
