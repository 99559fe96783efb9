using System;
using System.Reflection;

namespace AutoMate.Plugins.UI
{
    /// <summary>
    /// The editors of the actions in one plugin assembly.
    /// </summary>
    public class ActionPresentation
    {
        private Assembly _PluginAssembly;

        public ActionPresentation(Assembly pluginAssembly)
        {
            _PluginAssembly = pluginAssembly;
        }

        /// <summary>
        /// The type in the plugin assembly whose ActivityPresentation attribute presents the
        /// activity's type, or null when there is none.
        /// </summary>
        public Type GetEditor(ActivityInfo activity)
        {
            foreach (var exportedType in _PluginAssembly.GetExportedTypes())
            {
                var presentation = AmPluginComponent.GetFirstAttribute<ActivityPresentationAttribute>(exportedType);
                if (presentation != null && presentation.Presents == activity.GetType())
                    return exportedType;
            }

            return null;
        }
    }
}
