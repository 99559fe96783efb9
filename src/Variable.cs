/*
 * A data-contract description of one variable: name, description, default value, type, access
 * level, text type and three size values, with value equality and hashing.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace AutoMate.Tasks
{
	[DataContract]
	public class Variable
	{
		/// <summary>
		/// New variables start public, of type Variable, with Auto text type; deserialization sets
		/// the members from the saved data instead.
		/// </summary>
		public Variable()
		{
			Accessibility = AccessLevel.Public;
			Type = AMVariableType.Variable;
			TextType = VariableTextType.Auto;			
		}

		[DataMember]
		public AMVariableType Type { get; set; }

		[DataMember]
		public AccessLevel Accessibility { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string DefaultValue { get; set; }

		[DataMember]
		public int XSize { get; set; }

		[DataMember]
		public int YSize { get; set; }

		[DataMember]
		public int ZSize { get; set; }

		[DataMember]
		public VariableTextType TextType { get; set; }

		public override bool Equals(object obj)
		{
			// Only an exact Variable matches, so a subclass instance compares unequal.
			return obj != null && (obj.GetType() == typeof(Variable) && Equals((Variable)obj));
		}
		/// <summary>
		/// Every data member takes part; passing null throws.
		/// </summary>
		public bool Equals(Variable theOtherVariable)
		{
			return Name == theOtherVariable.Name &&
				   Description == theOtherVariable.Description &&
				   DefaultValue == theOtherVariable.DefaultValue &&
				   Accessibility == theOtherVariable.Accessibility &&
				   Type == theOtherVariable.Type &&
				   XSize == theOtherVariable.XSize &&
				   YSize == theOtherVariable.YSize &&
				   ZSize == theOtherVariable.ZSize &&
				   TextType == theOtherVariable.TextType;

		}
		public override int GetHashCode()
		{
			// Leaves out the three sizes, a subset of what Equals checks, so equal variables still
			// hash alike.
			return HashCode.Combine(Name, Description, DefaultValue, Accessibility, Type, TextType);
		}
	}
}
