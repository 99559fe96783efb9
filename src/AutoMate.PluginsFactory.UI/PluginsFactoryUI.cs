using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AutoMate.Plugins;
using AutoMate.Plugins.UI;

namespace AutoMate.PluginsFactory.UI
{
    /// <summary>
    /// Loads the plugin info libraries (AutoMate.Plugins.*.dll) in the application's folder and
    /// keeps each of their actions with the presentation of its assembly.
    /// </summary>
    public class PluginsFactoryUI
    {
        private Dictionary<string, Tuple<ActionInfo, ActionPresentation>> _ActionData = new Dictionary<string, Tuple<ActionInfo, ActionPresentation>>();

        public PluginsFactoryUI()
        {
            foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "AutoMate.Plugins.*.dll"))
            {
                Assembly asm = null;
                Type[] exportedTypes = null;
                try
                {
                    asm = Assembly.LoadFile(path);
                    exportedTypes = asm.GetExportedTypes();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Cannot load \"" + path + "\": " + ex.Message);
                    continue;
                }

                var presentation = new ActionPresentation(asm);
                foreach (var exportedType in exportedTypes)
                {
                    if (!exportedType.IsSubclassOf(typeof(PluginInfo)))
                        continue;

                    var info = (PluginInfo)Activator.CreateInstance(exportedType);
                    info.Initialize(null);
                    foreach (var action in info.Actions)
                    {
                        // The first action with a tag wins.
                        if (!_ActionData.ContainsKey(action.Tag))
                            _ActionData.Add(action.Tag, Tuple.Create(action, presentation));
                    }
                }
            }
        }

        /// <summary>
        /// The tags of the loaded actions, joined by commas.
        /// </summary>
        public string ActionTags
        {
            get { return string.Join(",", _ActionData.Keys); }
        }

        /// <summary>
        /// The action with that tag and its presentation, or null for a tag that is not known.
        /// </summary>
        public Tuple<ActionInfo, ActionPresentation> GetActionData(string tag)
        {
            Tuple<ActionInfo, ActionPresentation> data;
            _ActionData.TryGetValue(tag, out data);
            return data;
        }
    }
}
