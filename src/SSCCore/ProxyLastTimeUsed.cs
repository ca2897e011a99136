namespace BrireNex.SSCCore
{
    /// <summary>
    /// Order runs from Never to four days ago; no later bucket exists.
    /// </summary>
    public enum ProxyLastTimeUsed
    {
        Never,
        Today,
        Yesterday,
        TwoDaysAgo,
        ThreeDaysAgo,
        FourDaysAgo
    }
}
