using System.Collections.Generic;

namespace AutoMate.Plugins
{
    /// <summary>
    /// The base of each plugin library's info class, created with its parameterless constructor.
    /// </summary>
    public abstract class PluginInfo
    {
        protected PluginInfo()
        {
            Actions = new List<ActionInfo>();
        }

        public List<ActionInfo> Actions { get; private set; }

        /// <summary>
        /// Fills Actions with the plugin's actions.
        /// </summary>
        public abstract void Initialize(object host);
    }
}
