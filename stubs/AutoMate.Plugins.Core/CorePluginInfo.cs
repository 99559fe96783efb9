// Stand-in for the plugin info library that PluginCoordinator loads (AutoMate.Plugins.Core.dll):
// only the flow-control actions that the library's code names, with their tags, ids and types.
using AutoMate.Plugins;

namespace AutoMate.Plugins.Core
{
    public class CorePluginInfo : PluginInfo
    {
        public override void Initialize(object host)
        {
            Actions.Add(new IfAction());
            Actions.Add(new LoopAction());
            Actions.Add(new SelectCaseAction());
            Actions.Add(new VariableAction());
        }
    }

    public class IfAction : ActionInfo
    {
        public IfAction()
        {
            Tag = "AMIF";
            DefaultActivity = new IfActivity();
            Activities.Add(DefaultActivity);
            Activities.Add(new ElseActivity());
            Activities.Add(new EndIfActivity());
        }
    }

    public class LoopAction : ActionInfo
    {
        public LoopAction()
        {
            Tag = "AMLOOP";
            DefaultActivity = new LoopActivity();
            Activities.Add(DefaultActivity);
            Activities.Add(new BreakActivity());
            Activities.Add(new EndLoopActivity());
        }
    }

    public class SelectCaseAction : ActionInfo
    {
        public SelectCaseAction()
        {
            Tag = "AMSELECTCASE";
            DefaultActivity = new SelectCaseActivity();
            Activities.Add(DefaultActivity);
            Activities.Add(new CaseActivity());
            Activities.Add(new EndSelectCaseActivity());
        }
    }

    public class VariableAction : ActionInfo
    {
        public VariableAction()
        {
            Tag = "AMVARIABLE";
            DefaultActivity = new VariableActivity();
            Activities.Add(DefaultActivity);
        }
    }
}
