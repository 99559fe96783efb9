using System;
using System.Runtime.Serialization;
using System.Xml;
using AutoMate.Plugins;

namespace AutoMate.Tasks
{
    [Serializable]
    [KnownType(typeof(ExecutableBlock))]
    [KnownType(typeof(Region))]
    [KnownType(typeof(Function))]
    public class ExecutableStep : BaseStep
    {
        /// <summary>
        /// Holds the step markup as last assigned, or with AM_ENABLED dropped when the setter
        /// migrated it.
        /// </summary>
        string m_Aml;
        XmlDocument AmlStepXmlDocument = new XmlDocument();
        private XmlNode AmlStepNode = null;

        AmlParam m_AmlParameters = null;

        #region Constructors

        //default constructor
        public ExecutableStep()
        : this(null, null) { }

        /// <summary>
        /// Assigning through the Aml property runs the parse and the AM_ENABLED migration at
        /// construction time.
        /// </summary>
        public ExecutableStep(IStepBlock parent, string aml)
            : base(parent)
        {
            Aml = aml;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// The AmlParam version of Aml
        /// </summary>
        public AmlParam AmlParameters
        {
            get
            {
                // Parsed lazily and kept until the next Aml assignment clears it.
                if (!string.IsNullOrEmpty(m_Aml) && m_AmlParameters == null)
                    m_AmlParameters = AmPluginComponent.CreateParam(m_Aml);

                return m_AmlParameters;
            }
        }

        /// <summary>
        /// The AML definition of the step
        /// </summary>
        public string Aml
        {
            get { return m_Aml; }
            set
            {
                m_Aml = value;
                m_AmlParameters = null;

                try
                {
                    // LoadXml throws on null, empty or malformed markup; the catch below then
                    // leaves AmlStepNode null and keeps the raw string in m_Aml.
                    AmlStepXmlDocument.LoadXml(m_Aml);
                    AmlStepNode = AmlStepXmlDocument.FirstChild;

                    //Migrate the step enabled/disabled feature from AM_ENABLED to AM_UISTATE, creating/updating appropriate attributes
                    var step = (XmlElement)AmlStepNode;
                    // The cast throws if the first child is not an element (for example an XML
                    // declaration), which the catch also absorbs.
                    var amEnabled = step.GetAttribute("AM_ENABLED");
                    //If we have an AM_ENABLED attribute, we need to update it / migrate it to the new AM_UISTATE
                    if (!String.IsNullOrEmpty(amEnabled))
                    {
                        //Set the Disabled property to whether AM_ENABLED is not true.  If it was false, the Step is enabled.
                        IsDisabled = !AmlUtilities.BooleanFromStringValue(amEnabled, false);
                        //Now that we have migrated the information from AM_ENABLED, remove this attribute to not pollute new files
                        step.RemoveAttribute("AM_ENABLED");
                        //The existing AML that we have is out of date, update it.
                        m_Aml = AmlStepNode.OuterXml;
                    }
                }
                catch
                {
                    AmlStepNode = null;
                }
            }
        }
        #endregion Public Properties

        #region Overrides
        /// <summary>
        /// Exact type match only, so a subclass instance never equals an ExecutableStep.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            return obj != null
                && obj.GetType() == typeof(ExecutableStep)
                && Equals((ExecutableStep)obj);
        }

        public Boolean Equals(ExecutableStep theOtherStep)
        {
            var returnVal = Aml == theOtherStep.Aml
                && StepIndex == theOtherStep.StepIndex
                && IsDisabled == theOtherStep.IsDisabled
                && Indentation == theOtherStep.Indentation;

            return returnVal;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Aml, StepIndex, IsDisabled, Indentation);
        }

        #endregion Overrides
    }
}
