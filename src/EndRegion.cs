/*
 * A region-closing step whose AML text is held as an XmlElement. On set, any RECORDINGID attribute
 * is moved off the element into RecordingId. On read, the current RecordingId is put back on a
 * copy, so the stored element never carries it and changing RecordingId changes the Aml text.
 */
using System.Xml;
using System.Runtime.Serialization;
namespace AutoMate.Tasks
{
	[KnownType(typeof(ExecutableBlock))]
	[KnownType(typeof(Region))]
	[KnownType(typeof(Function))]
	[DataContract]
	public class EndRegion : BaseStep
	{
		private XmlElement _amlElement;

		public EndRegion() : this(null, null)
		{
		}

		public EndRegion(IStepBlock parent, string aml) : base(parent)
		{
			Aml = aml;
		}

        public string Aml 
        {
            get
            {
                if(string.IsNullOrEmpty(RecordingId))
                {
                    return _amlElement.OuterXml;
                }
                else
                {
                    // Cloning keeps the attribute off _amlElement, so repeated reads never stack
                    // ids or keep a stale one.
                    var tempElem = (XmlElement)_amlElement.Clone();
                    tempElem.SetAttribute(AmlAttributeNames.RECORDINGID, RecordingId);

                    return tempElem.OuterXml;
                }
            }
            private set
            {
                var doc = new XmlDocument();
                if (value != null)
                    doc.LoadXml(value);
                else
                    doc.LoadXml(GenerateAml());

                XmlElement element = doc.DocumentElement;

                if (element != null && element.HasAttribute(AmlAttributeNames.RECORDINGID))
                {
                    RecordingId = element.GetAttribute(AmlAttributeNames.RECORDINGID);
                    element.RemoveAttribute(AmlAttributeNames.RECORDINGID);
                }

                _amlElement = element;
            }
		}

		[DataMember]
		public string RecordingId { get; set; }

		public override bool Equals(object obj)
		{
            return obj != null && (obj.GetType() == typeof(EndRegion) && Equals((EndRegion)obj));
        }

		public bool Equals(EndRegion theOtherEndRegion)
		{
			var retVal = StepIndex == theOtherEndRegion.StepIndex &&
						 IsDisabled == theOtherEndRegion.IsDisabled &&
						 Aml == theOtherEndRegion.Aml &&
						 Indentation == theOtherEndRegion.Indentation;
			return retVal;
		}

		public override int GetHashCode()
		{
			return System.HashCode.Combine(StepIndex, IsDisabled, Aml, Indentation);
		}
		public static string GenerateAml(string recordingId = null)
		{
			string recordingIdStr = string.Empty;

			if (!string.IsNullOrEmpty(recordingId))
			{
				// For "r1" this yields <AMENDREGION RECORDINGID="r1" />; with no id it yields
				// <AMENDREGION />.
				recordingIdStr = $@"{AmlAttributeNames.RECORDINGID}=""{recordingId}"" ";
			}

			return $@"<AMENDREGION {recordingIdStr}/>";
		}
	}
}
