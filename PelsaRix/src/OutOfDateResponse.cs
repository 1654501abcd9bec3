namespace PelsaRix
{
    /// <summary>
    /// Sent to the web page each time the app's out-of-date flag changes.
    /// </summary>
    public class OutOfDateResponse
    {
        public bool OutOfDate { get; set; }
    }
}
