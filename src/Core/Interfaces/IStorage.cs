namespace BrireNex.Core.Interfaces
{
    /// <summary>
    /// A store that can be emptied, saved to a file and loaded from one.
    /// </summary>
    public interface IStorage
    {
        void Clear();
        void SaveToFile(string FileName);
        void LoadFromFile(string FileName);
    }
}
