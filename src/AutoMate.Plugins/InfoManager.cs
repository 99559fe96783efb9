namespace AutoMate.Plugins
{
    public static class InfoManager
    {
        /// <summary>
        /// False unless the host sets it.
        /// </summary>
        public static bool IsBPA { get; set; }
    }
}
