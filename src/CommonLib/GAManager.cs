namespace CommonLib.Common
{
    /// <summary>
    /// Stand-in for the analytics service: the events are accepted and nothing is sent.
    /// </summary>
    public static class GAManager
    {
        public static void SendEvent(string category, string action, string label, long value = 1)
        {
        }
    }
}
