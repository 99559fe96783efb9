/*
 * Describes a task step: its parent block, disabled flag, indentation, index and identifiers.
 */
namespace AutoMate.Tasks
{
    public interface IStep
    {
        IStepBlock Parent { get; }
        bool IsDisabled { get; set; }
        int Indentation { get; set; }
        int StepIndex { get; set; }
        string VersionId { get; set; }
        string StepInstanceId { get; set; }
    }
}
