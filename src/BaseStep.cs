/*
 * Abstract base for the step types. It holds the parent block, position, identity, and disabled
 * and indent state that data-contract serialization saves. Its KnownType list lets the serializer
 * rebuild the listed derived types from a BaseStep-typed member.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace AutoMate.Tasks
{
	[KnownType(typeof(ExecutableBlock))]
	[KnownType(typeof(ExecutableStep))]
	[KnownType(typeof(Comment))]
	[KnownType(typeof(Label))]
	[KnownType(typeof(Region))]
	[KnownType(typeof(EndRegion))]
	[KnownType(typeof(Function))]
	[DataContract]
	public abstract class BaseStep : IStep
	{
		protected BaseStep()
			: this(null)
		{
		}

		protected BaseStep(IStepBlock parent)
		{
			Parent = parent;
			// Each new instance gets a fresh hyphenated GUID string; deserialization fills this
			// from the saved data instead.
			VersionId = System.Guid.NewGuid().ToString("D");
		}


        [DataMember]
		public IStepBlock Parent { get; protected set; }

		[DataMember]
        public virtual int StepIndex { get; set; }

		[DataMember]
		public string VersionId { get; set; }							// GUID to uniquely identify this action (across possible renumberings)

		[DataMember]
		public virtual string StepInstanceId { get; set; }

		[DataMember]
		public bool IsDisabled { get; set; }

		[DataMember]
		public int Indentation { get; set; }
	}
}
