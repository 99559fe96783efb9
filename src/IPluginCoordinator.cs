/*
 * Declares lookups for plugin action and activity metadata, the list of libraries, and a library's
 * runtime path.
 */
using AutoMate.Plugins;
using System.Collections.Generic;

namespace AutoMate.Tasks
{
    public interface IPluginCoordinator
    {
        ActionInfo GetActionInstance(System.Type actionInfoType);
        IEnumerable<ActionInfo> GetActionInstances();
        ActivityInfo GetActivityInstance(System.Type activityInfoType);
        IEnumerable<string> GetLibraries();
        string GetRuntimeLibraryPath(string infoLibrary);
        /// <summary>
        /// This overload also returns the FoundAction flag; the overload below omits it.
        /// </summary>
        ActivityInfo GetActivityInfo(AmlParam amlParam, out bool FoundAction);
        ActivityInfo GetActivityInfo(AmlParam amlParam);
    }
}
