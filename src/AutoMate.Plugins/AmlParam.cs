namespace AutoMate.Plugins
{
    /// <summary>
    /// The parts of one step's markup that name its action and activity.
    /// </summary>
    public class AmlParam
    {
        public string ActionTag { get; set; }
        public string ActivityId { get; set; }
    }
}
