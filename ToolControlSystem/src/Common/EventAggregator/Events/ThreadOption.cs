namespace Common.EventAggregator.Events
{
    /// <summary>
    /// Thread on which a subscriber is called.
    /// </summary>
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread,
    }
}
