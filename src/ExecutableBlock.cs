/*
 * A step that also holds an ordered list of child steps, so blocks nest into a tree linked back
 * through Parent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace AutoMate.Tasks
{
	[KnownType(typeof(ExecutableStep))]
	[KnownType(typeof(Comment))]
	[KnownType(typeof(Label))]
	[KnownType(typeof(Region))]
	[KnownType(typeof(Function))]
	[DataContract(IsReference=true)]
	public class ExecutableBlock : ExecutableStep, IStepBlock
	{
		public ExecutableBlock() : this(null, null)
		{
		}

		public ExecutableBlock(IStepBlock parent, string aml) : base(parent, aml)
		{
			Steps = new List<IStep>();
			ElementName = null;
		}

        [DataMember]
		public List<IStep> Steps { get; private set; }

		public string ElementName { get; set; }

		public IStep LastStep
		{
			get
			{
				if (Steps.Count > 0)
					return Steps[Steps.Count - 1];

				return null;
			}
		}

		/// <summary>
		/// function blocks have null as the parent, so find the parentmost parent to that.
		/// </summary>
		public Function GetParentFunction()
		{
			var root = this as IStepBlock;
			do
			{
				// The block whose Parent is null is cast to Function; a root of any other type
				// throws InvalidCastException.
				if (root.Parent == null)
					return (Function)root;
				root = root.Parent;
			} while (root != null);

			return null;
		}

		public override bool Equals(object obj)
		{
			return obj != null && (obj.GetType() == typeof(ExecutableBlock) && Equals((ExecutableBlock)obj));
		}

		public bool Equals(ExecutableBlock theOtherBlock)
		{
			// Compares position, disabled state and indentation, then the children in order; AML
			// and ElementName are not compared.
			var retVal = StepIndex == theOtherBlock.StepIndex &&
						 IsDisabled == theOtherBlock.IsDisabled &&
						 Indentation == theOtherBlock.Indentation;
			if(retVal)
			{
				retVal = Steps.Count == theOtherBlock.Steps.Count;
				for (int x = 0; x < Steps.Count && retVal; x++)
				{
					retVal = Steps[x].Equals(theOtherBlock.Steps[x]);
				}
			}

			return retVal;
		}
		public override int GetHashCode()
		{
			// Built from the same three fields that Equals checks first, so equal blocks hash
			// alike.
			return HashCode.Combine(StepIndex, IsDisabled, Indentation);
		}
	}
}
