using System;

namespace AutoMate.Plugins
{
    /// <summary>
    /// Marks an ActivityInfo class with its step type and the ActionInfo class it belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public ActivityType Type { get; set; }
        public Type BelongsTo { get; set; }
    }
}
