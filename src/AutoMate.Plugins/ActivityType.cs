namespace AutoMate.Plugins
{
    /// <summary>
    /// How an activity's step takes part in the step tree. The older names are aliases of the newer
    /// ones, so one plugin's block activity opens a block in both task formats.
    /// </summary>
    public enum ActivityType
    {
        Executable = 0,
        StartBlock,
        MidBlock,
        EndBlock,
        RegionBlock,
        Expression,

        Execute = Executable,
        Branch = StartBlock,
        Loop = MidBlock,
        Compound = RegionBlock
    }
}
