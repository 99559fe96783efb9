/*
 * An immutable record of one log message with its type, function and step; GetLogFileEntry formats
 * it for a log file.
 */
namespace AutoMate.Tasks
{
    public class OutputLogEvent
    {
        public OutputLogEvent(OutputLogEventType type, string functionName, int stepIndex, string text)
        {
            Type = type;
            Text = text;
            StepIndex = stepIndex;
            FunctionName = functionName;
        }

        public string Text { get; private set; }
        public int StepIndex { get; private set; }
        public string FunctionName { get; private set; }

        public OutputLogEventType Type { get; private set; }

        public string GetLogFileEntry()
        {
            // Step 0 or less logs the bare text; ("Main", 3, "done") gives "[Main](Step 3) done".
            if (StepIndex > 0)
                return $@"[{FunctionName}](Step {StepIndex}) {Text}";
            return Text;
        }
    }
}
