/*
 * One error record of a managed task's run: every string starts empty, and equality is decided
 * field by field.
 */
namespace AutoMate.Constructs.v11
{
    /// <summary>
    /// One error of a managed task's run.
    /// </summary>
    public class ManagedTaskErrorRecordConstruct
    {
        public ManagedTaskErrorRecordConstruct()
        {
            ErrorText = FunctionName = InstanceID = TaskID = TaskName = string.Empty;
        }

        public int ErrorCode { get; set; }
        public int StepNumber { get; set; }
        public string ErrorText { get; set; }
        public string FunctionName { get; set; }
        public string InstanceID { get; set; }
        public string TaskID { get; set; }
        public string TaskName { get; set; }
        public RunTaskResult_t Result { get; set; }

        /// <summary>
        /// The same exact-type rule as ManagedTaskConstruct applies: an instance of a subclass
        /// never equals a record, and null gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj != null
                && obj.GetType() == typeof(ManagedTaskErrorRecordConstruct)
                && Equals((ManagedTaskErrorRecordConstruct)obj);
        }

        public bool Equals(ManagedTaskErrorRecordConstruct theOtherRecord)
        {
            return ErrorCode == theOtherRecord.ErrorCode
                && StepNumber == theOtherRecord.StepNumber
                && ErrorText == theOtherRecord.ErrorText
                && FunctionName == theOtherRecord.FunctionName
                && InstanceID == theOtherRecord.InstanceID
                && TaskID == theOtherRecord.TaskID
                && TaskName == theOtherRecord.TaskName
                && Result == theOtherRecord.Result;
        }

        /// <summary>
        /// InstanceID and TaskName stay out of the hash, so two records that differ only in them
        /// share a hash, yet Equals still tells them apart. ManagedTaskConstruct compares its
        /// ErrorStack through this Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return System.HashCode.Combine(ErrorCode, StepNumber, ErrorText, FunctionName, TaskID, Result);
        }
    }
}
