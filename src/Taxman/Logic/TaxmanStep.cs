namespace evderix.Taxman.Logic
{
    /// <summary>
    /// What TaxmanClock tells the caller to do with one Update.
    /// </summary>
    public enum TaxmanStep
    {
        Wait,
        Send,
        // The truck screen moved to a page the greeting may not be sent on.
        GiveUp
    }
}
