/*
 * Describes one function parameter by its name, description, variable type, optional flag and
 * default value, serialized as a data contract. Equality and hashing both use all five fields.
 */
using System.Runtime.Serialization;

namespace AutoMate.Tasks
{
    [DataContract()]
    public class FunctionParameter
    {
        public FunctionParameter()
        {
            // Defaults to a required parameter of the plain variable type with empty strings, so
            // two newly created parameters compare equal.
            Name = string.Empty;
            Type = AMVariableType.Variable;
            IsOptional = false;
            DefaultValue = string.Empty;
            Description = string.Empty;
        }

        [DataMember()]
        public string Name { get; set; }

        [DataMember()]
        public string Description { get; set; }

        [DataMember()]
        public AMVariableType Type { get; set; }

        [DataMember()]
        public bool IsOptional { get; set; }

        [DataMember()]
        public string DefaultValue { get; set; }


        /// <summary>
        /// Accepts only an object whose exact type is FunctionParameter, not a subclass, before
        /// comparing the fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj != null
                && obj.GetType() == typeof(FunctionParameter)
                && Equals((FunctionParameter)obj);
        }

        public bool Equals(FunctionParameter theOtherParameter)
        {
            return this.Name == theOtherParameter.Name
                && this.Description == theOtherParameter.Description
                && this.Type == theOtherParameter.Type
                && this.IsOptional == theOtherParameter.IsOptional
                && this.DefaultValue == theOtherParameter.DefaultValue;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Name, Description, Type, IsOptional, DefaultValue);
        }
    }
}
