/*
 * Defines two groups of string constants: seven function names, among them Main and the task and
 * step hooks, and five parameter names for a function name, step number, error text and code, and
 * a reason.
 */
namespace AutoMate.Tasks
{
    public sealed class AmlPredefinedFunctions
    {
        public const string Main = "Main";
        public const string OnTaskStart = "OnTaskStart";
        public const string OnTaskEnd = "OnTaskEnd";
        public const string OnTaskFailure = "OnTaskFailure";
        public const string OnStepStart = "OnStepStart";
        public const string OnStepEnd = "OnStepEnd";
        public const string OnStepError = "OnStepError";
    }
    public sealed class AMLFunctionParameters
    {
        public const string Name = "FunctionName";
        public const string StepNumber = "StepNumber";
        public const string ErrorText = "ErrorText";
        public const string ErrorCode = "ErrorCode";
        public const string Reason = "Reason";
    }
}
