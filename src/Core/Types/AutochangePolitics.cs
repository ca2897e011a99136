namespace BrireNex.Core.Types
{
    /// <summary>
    /// Which proxy a profile gets when its proxy is changed automatically (the order is the editor's combo index).
    /// </summary>
    public enum AutochangePolitics
    {
        None,
        Anybody,
        SameCity,
        SameRegion,
        SameCountry
    }
}
