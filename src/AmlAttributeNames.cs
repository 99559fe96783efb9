/*
 * Defines attribute names and default values as compile-time constants. Most names join the
 * private ACTION_PREFIX to a suffix, so ENABLED is "AM_ENABLED" and RETRYCOUNT is "AM_RETRY".
 * RECORDERPROPERTIES and ERRORLIST spell out the same prefix in full, while RECORDINGID and
 * CASE_CONSTANT carry no prefix.
 */
namespace AutoMate.Tasks
{
    public sealed class AmlAttributeNames
    {
        public const string RECORDERPROPERTIES = "AM_RECORDERPROPERTIES";

        /// <summary>
        /// Has no prefix; EndRegion and Region read and write it as a bare RECORDINGID attribute in
        /// their AML.
        /// </summary>
        public const string RECORDINGID = "RECORDINGID";
        public const string ENABLED = ACTION_PREFIX + "ENABLED";

        public const string VERSIONID = ACTION_PREFIX + "VERSIONID";
        public const string DESCRIPTION = ACTION_PREFIX + "DESCRIPTION";

        public const string ERRORLIST = "AM_ERRORS";
        public const string ERRORSEXCLUDE = ACTION_PREFIX + "ERROREXCLUDE";
        public const string RETRYCOUNT = ACTION_PREFIX + "RETRY";
        public const string RETRYDELAY = ACTION_PREFIX + "RETRYDELAY";
        public const string ONERROR = ACTION_PREFIX + "ONERROR";
        public const string TIMEOUTVALUE = ACTION_PREFIX + "TIMEOUT";
        public const string TIMEOUTGRANULARITY = ACTION_PREFIX + "TIMEOUTSCALE";

        public const string ERRORACTION_GOTOLABEL = ACTION_PREFIX + "GOTOLABEL";
        public const string ERRORACTION_GOTOSTEP = ACTION_PREFIX + "GOTOSTEP";
        public const string ERRORACTION_EMAIL = ACTION_PREFIX + "EMAIL";
        public const string ERRORACTION_RUNTASK = ACTION_PREFIX + "RUNTASK";
        public const string ERRORACTION_SETVAR = ACTION_PREFIX + "SETVAR";
        public const string ERRORACTION_WRITETOEVENTLOG = ACTION_PREFIX + "WRITETOEVENTLOG";
        public const string ERRORACTION_WRITETOAMLOG = ACTION_PREFIX + "WRITETOAMLOG";
        public const string ERRORACTION_PLAYSOUND = ACTION_PREFIX + "PLAYSOUND";

        public const string OBSOLETE_ERRORACTION_EMAILFROM = ACTION_PREFIX + "EMAILFROM";
        public const string OBSOLETE_ERRORACTION_EMAILTO = ACTION_PREFIX + "EMAILTO";
        public const string OBSOLETE_ERRORACTION_FAILACTION = ACTION_PREFIX + "FAILACTION";

        public const string OBSOLETE_ERRORACTION_BREAKLOOP = ACTION_PREFIX + "BREAKLOOP";
        public const string OBSOLETE_ERRORACTION_GOTO = ACTION_PREFIX + "GOTO";

        public const string CASE_CONSTANT = "CONSTANT";

        /// <summary>
        /// Equals ACTION_PREFIX, so it is the "AM_" string that every prefixed name above starts
        /// with.
        /// </summary>
        public const string IGNORE_EXPAND_ATTRIBUTE_STARTWITH = ACTION_PREFIX;

        public const int DEFAULT_RETRYCOUNT = 3;
        public const int DEFAULT_RETRYDELAY = 500;
        public const int DEFAULT_TIMEOUT = 300;
        public const string DEFAULT_TIMEOUTSCALE = "MS";
        
        /// <summary>
        /// A constant may use one declared later in the class, because the compiler resolves
        /// constants regardless of order. Keeping this one private hides the prefix, while the
        /// joined values stay public.
        /// </summary>
        private const string ACTION_PREFIX = "AM_";
       
    }
}
