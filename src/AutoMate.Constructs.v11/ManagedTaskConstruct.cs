/*
 * Holds the run properties of one managed task as plain settable values and compares two of them
 * by value. The constructor gives every string an empty value and both lists a fresh empty list,
 * so Equals and GetHashCode meet no null on a new object. Equals checks every property, and the
 * two lists element by element. GetHashCode mixes only six of the strings, and equal objects
 * always share those six.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoMate.Constructs.v11
{
    /// <summary>
    /// The run properties of a managed task. A new one holds the values that the task reader
    /// assumes for what a file leaves out.
    /// </summary>
    public class ManagedTaskConstruct
    {
        /// <summary>
        /// Properties not set here keep their type's default: IsolationOverride is Default and
        /// ConcurrencyType is None, because each is its enum's first member; RunAsElevated and the
        /// boolean flags are false, and PriorityWaitTimeOut is 0.
        /// </summary>
        public ManagedTaskConstruct()
        {
            ID = Name = Path = string.Empty;
            Enabled = true;
            // TaskTimeout and MaxTaskInstances start at -1, not 0, and Equals counts -1 and 0 as
            // different values.
            TaskTimeout = -1;
            MaxTaskInstances = -1;
            OnLogged = RunAsUser.LoggedOnUser;
            OnLogoff = RunAsUser.DoNotRun;
            OnLocked = RunAsUser.LoggedOnUser;
            PriorityAction = PriorityAction.Queue;
            LastRunDate = DateTime.MinValue;
            LastRunResult = RunTaskResult_t.Status_None;
            LogonUsername = LogonPassword = LogonDomain = string.Empty;
            ProtectionPassword = AMLEncryptionPassword = string.Empty;
            ErrorNotifyEmailToAddress = ErrorNotifyEmailFromAddress = string.Empty;
            ErrorLogFilePath = ErrorLogFileDateTimeMask = ErrorRunTaskName = string.Empty;
            LogToAddtionalLogFilePath = Notes = string.Empty;
            // ErrorStack and Triggers are created only here and have private setters, so callers
            // fill or empty them but never replace them, and Equals can call SequenceEqual on them
            // without a null check.
            ErrorStack = new List<ManagedTaskErrorRecordConstruct>();
            Triggers = new List<string>();
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Enabled { get; set; }

        public TaskIsolationOverrideType IsolationOverride { get; set; }
        public int TaskTimeout { get; set; }
        public bool RunAsElevated { get; set; }
        public RunAsUser OnLogged { get; set; }
        public RunAsUser OnLogoff { get; set; }
        public RunAsUser OnLocked { get; set; }
        public string LogonUsername { get; set; }
        public string LogonPassword { get; set; }
        public string LogonDomain { get; set; }

        public int MaxTaskInstances { get; set; }
        public int PriorityWaitTimeOut { get; set; }
        public PriorityAction PriorityAction { get; set; }
        public CountLimitationType ConcurrencyType { get; set; }

        public DateTime LastRunDate { get; set; }
        public RunTaskResult_t LastRunResult { get; set; }

        public bool PasswordProtectedExecute { get; set; }
        public bool PasswordProtectedRead { get; set; }
        public bool PasswordProtectedWrite { get; set; }
        public string ProtectionPassword { get; set; }
        public string AMLEncryptionPassword { get; set; }

        public string ErrorNotifyEmailToAddress { get; set; }
        public string ErrorNotifyEmailFromAddress { get; set; }
        public bool ErrorNotifyEmailAttachTask { get; set; }
        public string ErrorLogFilePath { get; set; }
        public string ErrorLogFileDateTimeMask { get; set; }
        public bool ErrorLogFileIncrement { get; set; }
        public string ErrorRunTaskName { get; set; }
        public bool ErrorWriteToWindowsEventLog { get; set; }

        public bool LogExtendedInformation { get; set; }
        public string LogToAddtionalLogFilePath { get; set; }

        public List<ManagedTaskErrorRecordConstruct> ErrorStack { get; private set; }
        /// <summary>
        /// Each trigger is the markup of one element.
        /// </summary>
        public List<string> Triggers { get; private set; }
        public string Notes { get; set; }

        /// <summary>
        /// The exact type must match, so an instance of a subclass never equals a
        /// ManagedTaskConstruct, even with the same values; null gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj != null
                && obj.GetType() == typeof(ManagedTaskConstruct)
                && Equals((ManagedTaskConstruct)obj);
        }

        /// <summary>
        /// Strings compare with ==, which is ordinal and case-sensitive, so IDs that differ only in
        /// case count as different. The default comparer behind SequenceEqual falls back to the
        /// records' overridden Equals(object), so ErrorStack compares field by field, while
        /// Triggers compare as exact markup strings, where a whitespace or attribute-order change
        /// makes two constructs unequal. A null argument throws NullReferenceException at the first
        /// member access.
        /// </summary>
        public bool Equals(ManagedTaskConstruct theOtherConstruct)
        {
            // The error records and the triggers must match pairwise in the same order.
            return ID == theOtherConstruct.ID
                && Name == theOtherConstruct.Name
                && Path == theOtherConstruct.Path
                && Enabled == theOtherConstruct.Enabled
                && IsolationOverride == theOtherConstruct.IsolationOverride
                && TaskTimeout == theOtherConstruct.TaskTimeout
                && RunAsElevated == theOtherConstruct.RunAsElevated
                && OnLogged == theOtherConstruct.OnLogged
                && OnLogoff == theOtherConstruct.OnLogoff
                && OnLocked == theOtherConstruct.OnLocked
                && LogonUsername == theOtherConstruct.LogonUsername
                && LogonPassword == theOtherConstruct.LogonPassword
                && LogonDomain == theOtherConstruct.LogonDomain
                && MaxTaskInstances == theOtherConstruct.MaxTaskInstances
                && PriorityWaitTimeOut == theOtherConstruct.PriorityWaitTimeOut
                && PriorityAction == theOtherConstruct.PriorityAction
                && ConcurrencyType == theOtherConstruct.ConcurrencyType
                && LastRunDate == theOtherConstruct.LastRunDate
                && LastRunResult == theOtherConstruct.LastRunResult
                && PasswordProtectedExecute == theOtherConstruct.PasswordProtectedExecute
                && PasswordProtectedRead == theOtherConstruct.PasswordProtectedRead
                && PasswordProtectedWrite == theOtherConstruct.PasswordProtectedWrite
                && ProtectionPassword == theOtherConstruct.ProtectionPassword
                && AMLEncryptionPassword == theOtherConstruct.AMLEncryptionPassword
                && ErrorNotifyEmailToAddress == theOtherConstruct.ErrorNotifyEmailToAddress
                && ErrorNotifyEmailFromAddress == theOtherConstruct.ErrorNotifyEmailFromAddress
                && ErrorNotifyEmailAttachTask == theOtherConstruct.ErrorNotifyEmailAttachTask
                && ErrorLogFilePath == theOtherConstruct.ErrorLogFilePath
                && ErrorLogFileDateTimeMask == theOtherConstruct.ErrorLogFileDateTimeMask
                && ErrorLogFileIncrement == theOtherConstruct.ErrorLogFileIncrement
                && ErrorRunTaskName == theOtherConstruct.ErrorRunTaskName
                && ErrorWriteToWindowsEventLog == theOtherConstruct.ErrorWriteToWindowsEventLog
                && LogExtendedInformation == theOtherConstruct.LogExtendedInformation
                && LogToAddtionalLogFilePath == theOtherConstruct.LogToAddtionalLogFilePath
                && ErrorStack.SequenceEqual(theOtherConstruct.ErrorStack)
                && Triggers.SequenceEqual(theOtherConstruct.Triggers)
                && Notes == theOtherConstruct.Notes;
        }

        /// <summary>
        /// Only ID, Name, Path, LogonUsername, LogonDomain and Notes feed the hash. Two constructs
        /// that differ only in, say, TaskTimeout share a hash yet are unequal, which a dictionary
        /// resolves through Equals. Changing any of the six while the object is a key or a set
        /// member moves its hash.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(ID, Name, Path, LogonUsername, LogonDomain, Notes);
        }
    }
}
