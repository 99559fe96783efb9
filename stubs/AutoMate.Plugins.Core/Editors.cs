// Stand-in for the plugin info library that PluginCoordinator loads (AutoMate.Plugins.Core.dll):
// one empty editor for each activity, so that the UI plugin factory's coordinator maps every activity.
using AutoMate.Plugins.UI;

namespace AutoMate.Plugins.Core
{
    [ActivityPresentation(Presents = typeof(IfActivity))] public class IfEditor { }
    [ActivityPresentation(Presents = typeof(ElseActivity))] public class ElseEditor { }
    [ActivityPresentation(Presents = typeof(EndIfActivity))] public class EndIfEditor { }
    [ActivityPresentation(Presents = typeof(LoopActivity))] public class LoopEditor { }
    [ActivityPresentation(Presents = typeof(BreakActivity))] public class BreakEditor { }
    [ActivityPresentation(Presents = typeof(EndLoopActivity))] public class EndLoopEditor { }
    [ActivityPresentation(Presents = typeof(SelectCaseActivity))] public class SelectCaseEditor { }
    [ActivityPresentation(Presents = typeof(CaseActivity))] public class CaseEditor { }
    [ActivityPresentation(Presents = typeof(EndSelectCaseActivity))] public class EndSelectCaseEditor { }
    [ActivityPresentation(Presents = typeof(VariableActivity))] public class VariableEditor { }
}
