namespace AutoMate.Constructs.v11
{
    public enum TaskIsolationOverrideType
    {
        Default,
        Always,
        Never
    }

    /// <summary>
    /// Who a managed task runs as in each state of the user's session.
    /// </summary>
    public enum RunAsUser
    {
        LoggedOnUser,
        DoNotRun,
        BackgroundUser,
        SpecificUser
    }

    /// <summary>
    /// What happens to a run past the instance limit.
    /// </summary>
    public enum PriorityAction
    {
        Queue,
        Abort,
        Hold,
        HoldAndStop,
        StopAllInstances,
        StopAllTasks
    }

    public enum CountLimitationType
    {
        None,
        Any,
        Alone,
        SameTask
    }

    public enum RunTaskResult_t
    {
        Status_None,
        Success,
        Status_Aborted,
        Status_Error,
        Status_Stopped
    }
}
