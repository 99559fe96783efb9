using System;
using System.Collections.Generic;

namespace AutoMate.Plugins
{
    /// <summary>
    /// One plugin action: the element tag of its steps and its activities.
    /// </summary>
    public class ActionInfo
    {
        public ActionInfo()
        {
            Activities = new List<ActivityInfo>();
        }

        public string Tag { get; set; }
        public List<ActivityInfo> Activities { get; private set; }
        public ActivityInfo DefaultActivity { get; set; }

        /// <summary>
        /// Brings a step's markup from a task older than the current version up to date; the
        /// markup comes back unchanged unless a plugin overrides this.
        /// </summary>
        public virtual string UpgradeAML3(string aml, Version taskVersion)
        {
            return aml;
        }
    }
}
