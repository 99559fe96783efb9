/*
 * A named, collapsible step block that holds child steps and converts to and from two AML forms of
 * a region start. GenerateAml builds either a self-closing element or, given a step count, a bare
 * attribute string with LENGTH. ParseAml reads both back with one regex, so the attribute order
 * written (NAME, COLLAPSE, LENGTH, RECORDINGID) is the order the parser expects.
 */
using System;
using System.Security;
using System.Collections.Generic;
using System.Runtime.Serialization;

using System.Text.RegularExpressions;

namespace AutoMate.Tasks
{
	[KnownType(typeof(ExecutableBlock))]
	[KnownType(typeof(ExecutableStep))]
	[KnownType(typeof(Comment))]
	[KnownType(typeof(Label))]
	[KnownType(typeof(EndRegion))]
	[KnownType(typeof(Function))]
	[DataContract(IsReference=true)]
	public class Region : BaseStep, IStepBlock
	{
		public Region()
		{
		}

		public Region(IStepBlock parent) : base(parent)
		{
			Steps = new List<IStep>();
		}

        [DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool IsExpanded { get; set; }

		[DataMember]
		public List<IStep> Steps { get;  private set; }

		public Function GetParentFunction()
		{
			var root = this as IStepBlock;
			do
			{
				// Walks up to the block whose Parent is null and casts it to Function; a root of
				// any other type throws InvalidCastException.
				if (root.Parent == null)
					return (Function)root;
				root = root.Parent;
			} while (root != null);

			return null;
		}

		public IStep LastStep
		{
			get
			{
				if (Steps.Count > 0)
					return Steps[Steps.Count - 1];

				return null;
			}
		}

		[DataMember]
		public string RecordingId { get; set; }

		public override bool Equals(object obj)
		{
			return obj != null && (obj.GetType() == typeof(Region) && Equals((Region)obj));
		}
	
		public bool Equals(Region theOtherRegion)
		{
			// Compares the region's own fields, then the children in order; IsExpanded does not
			// take part in equality.
			var retVal = Description == theOtherRegion.Description &&
						 StepIndex== theOtherRegion.StepIndex &&
						 RecordingId == theOtherRegion.RecordingId &&
						 IsDisabled == theOtherRegion.IsDisabled &&
						 Indentation == theOtherRegion.Indentation;

			if(retVal)
			{
				retVal = Steps.Count == theOtherRegion.Steps.Count;
				for (int x = 0; x < Steps.Count && retVal; x++)
				{
					retVal = Steps[x].Equals(theOtherRegion.Steps[x]);
				}
			}

			return retVal;
		}
		public override int GetHashCode()
		{
			return HashCode.Combine(Description, StepIndex, RecordingId, IsDisabled, Indentation);
		}

		public static string GenerateAml(string name, bool isExpanded, string recordingId = null)
		{
			return GenerateAml(name, isExpanded, null, recordingId);
		}

		public static string GenerateXmlNodeAml(string name, bool isExpanded, int steps, string recordingId = null)
		{
			return GenerateAml(name, isExpanded, steps, recordingId);
		}

		private static string GenerateAml(string name, bool isExpanded, int? steps, string recordingId)
		{
			string recordingIdStr = string.Empty;

			if (!string.IsNullOrEmpty(recordingId))
			{
				recordingIdStr = $@"{AmlAttributeNames.RECORDINGID}=""{recordingId}"" ";
			}

			string stepsStr = string.Empty;

			if (steps != null)
			{
				stepsStr = $@"LENGTH=""{steps}"" ";
			}


			// A step count switches to the bare form, with no '<' and no '/>', which leaves a
			// trailing space.
			bool includeClosingTag = steps == null;

			// ("A&B", true, "r1") gives <AMREGION NAME="A&amp;B" COLLAPSE="no" RECORDINGID="r1"
			// />, while ("x", false, 4, null) gives AMREGION NAME="x" COLLAPSE="yes" LENGTH="4"
			// followed by a space; COLLAPSE is the inverse of isExpanded.
			var startTag = (includeClosingTag ? "<" : string.Empty) +
				$@"AMREGION NAME=""{SecurityElement.Escape(name)}"" COLLAPSE=""{(isExpanded ? "no" : "yes")}"" " + stepsStr + recordingIdStr;

			return startTag + (includeClosingTag ? "/>" : string.Empty);
		}

		public static (string Name, bool IsExpanded, string RecordingId) ParseAml(string aml)
		{
			var parts = ParseAml(aml, false);
			return (parts.Name, parts.IsExpanded, parts.RecordingId);
		}

		public static (string Name, bool IsExpanded, int Steps, string RecordingId) ParseXmlNodeAml(string aml)
		{
			var parts = ParseAml(aml, true);

			// Steps always has a value here, because the steps pattern makes LENGTH required for a
			// match.
			return (parts.Name, parts.IsExpanded, parts.Steps.Value, parts.RecordingId);
		}

		private static (string Name, bool IsExpanded, int? Steps, string RecordingId) ParseAml(string aml, bool includeSteps)
		{
			if (!string.IsNullOrEmpty(aml))
			{
				// NAME's lazy match stops at the first quote, which works because escaping turned
				// any quote inside the name into &quot;. The pattern isn't anchored, so the
				// element name or any other text before NAME is ignored.
				string includeStepsPattern = includeSteps ? "\\s*LENGTH=\"(\\d+)\"" : string.Empty;

				var rx = new Regex("\\s*NAME=\"(.*?)\"\\s*COLLAPSE=\"(yes|no)\"" + includeStepsPattern + "\\s*(RECORDINGID=\"(.*?)\"\\s*)?",
									RegexOptions.IgnoreCase);

				var match = rx.Match(aml);
				if (match.Success)
				{
					// Undoes SecurityElement.Escape. &amp; is replaced last, so "&amp;lt;"
					// becomes "&lt;" and no more.
					string name = match.Groups[1].Value.Replace("&quot;", "\"")
														.Replace("&apos;", "'")
														.Replace("&lt;", "<")
														.Replace("&gt;", ">")
														.Replace("&amp;", "&");

					// LENGTH digits beyond the int range make int.Parse throw OverflowException.
					int? steps = includeSteps ? int.Parse(match.Groups[3].Value) : (int?)null;

					// COLLAPSE="no" means expanded, mirroring what GenerateAml writes.
					var isExpanded = string.Equals(match.Groups[2].Value, "no", StringComparison.InvariantCultureIgnoreCase);

					// Group 3 is LENGTH only in the steps pattern, which pushes the RECORDINGID
					// value from group 4 to group 5. Groups.Count counts every group in the
					// pattern, so when RECORDINGID is absent its group goes unmatched and Value is
					// an empty string.
					int recordingIdGroup = includeSteps ? 5 : 4;
					var recordingId = match.Groups.Count > recordingIdGroup ? match.Groups[recordingIdGroup].Value : null;

					return (name, isExpanded, steps, recordingId);
				}
			}

			// Null or empty input, or text without NAME followed by COLLAPSE, throws
			// FormatException.
			throw new FormatException();
		}
	}
}
