namespace AutoMate.Plugins
{
    /// <summary>
    /// One activity of a plugin action, named in markup by the ACTIVITY attribute.
    /// </summary>
    public class ActivityInfo
    {
        public string Id { get; set; }
    }
}
