/*
 * A step that carries a Name. Equality and hashing rest on that name alone, so two labels with the
 * same name compare equal wherever they sit.
 */
using System.Runtime.Serialization;

namespace AutoMate.Tasks
{

	[KnownType(typeof(ExecutableBlock))]
	[KnownType(typeof(Region))]
	[KnownType(typeof(Function))]
	[DataContract]
	public class Label : ExecutableStep
	{
		public Label()
		{
		}

		public Label(IStepBlock parent) : this(parent, string.Empty)
		{
		}

		public Label(IStepBlock parent, string aml) : base(parent, aml)
		{
		}

		[DataMember]
		public string Name { get; set; }

		public override bool Equals(object obj)
		{
			return obj != null && (obj.GetType() == typeof(Label) && Equals((Label)obj));
		}

		public bool Equals(Label theOtherLabel)
		{
			return (Name == theOtherLabel.Name);
		}

		public override int GetHashCode()
		{
			return Name == null ? 0 : Name.GetHashCode();
		}
	}
}
