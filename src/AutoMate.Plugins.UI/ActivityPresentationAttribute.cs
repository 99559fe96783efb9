using System;

namespace AutoMate.Plugins.UI
{
    /// <summary>
    /// Marks an editor class with the ActivityInfo type that it presents.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityPresentationAttribute : Attribute
    {
        public Type Presents { get; set; }
    }
}
