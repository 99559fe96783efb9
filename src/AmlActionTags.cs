/*
 * Defines seven lower-case string constants for step tags; because they are const, their values
 * are copied into every assembly that reads them.
 */
namespace AutoMate.Tasks
{
    public sealed class AmlActionTags
    {
        public const string Case = "amcase";
        public const string Select = "amselectcase";
        public const string If = "amif";
        public const string Else = "amelse";
        public const string Loop = "amloop";
        public const string Variable = "amvariable";
        public const string Computer = "amcomputer";
    }
}
