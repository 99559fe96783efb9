// Stand-in for the plugin info library that PluginCoordinator loads (AutoMate.Plugins.Core.dll):
// the activities of its actions, each with its step type and the action it belongs to.
using AutoMate.Plugins;

namespace AutoMate.Plugins.Core
{
    [Activity(Type = ActivityType.StartBlock, BelongsTo = typeof(IfAction))]
    public class IfActivity : ActivityInfo { public IfActivity() { Id = "if"; } }

    [Activity(Type = ActivityType.Executable, BelongsTo = typeof(IfAction))]
    public class ElseActivity : ActivityInfo { public ElseActivity() { Id = "amelse"; } }

    [Activity(Type = ActivityType.EndBlock, BelongsTo = typeof(IfAction))]
    public class EndIfActivity : ActivityInfo { public EndIfActivity() { Id = "end"; } }

    [Activity(Type = ActivityType.MidBlock, BelongsTo = typeof(LoopAction))]
    public class LoopActivity : ActivityInfo { public LoopActivity() { Id = "loop"; } }

    [Activity(Type = ActivityType.Executable, BelongsTo = typeof(LoopAction))]
    public class BreakActivity : ActivityInfo { public BreakActivity() { Id = "ambreak"; } }

    [Activity(Type = ActivityType.EndBlock, BelongsTo = typeof(LoopAction))]
    public class EndLoopActivity : ActivityInfo { public EndLoopActivity() { Id = "end"; } }

    [Activity(Type = ActivityType.StartBlock, BelongsTo = typeof(SelectCaseAction))]
    public class SelectCaseActivity : ActivityInfo { public SelectCaseActivity() { Id = "selectcase"; } }

    [Activity(Type = ActivityType.StartBlock, BelongsTo = typeof(SelectCaseAction))]
    public class CaseActivity : ActivityInfo { public CaseActivity() { Id = "amcase"; } }

    [Activity(Type = ActivityType.EndBlock, BelongsTo = typeof(SelectCaseAction))]
    public class EndSelectCaseActivity : ActivityInfo { public EndSelectCaseActivity() { Id = "end"; } }

    [Activity(Type = ActivityType.Executable, BelongsTo = typeof(VariableAction))]
    public class VariableActivity : ActivityInfo { public VariableActivity() { Id = "variable"; } }
}
