using System.Collections.Generic;

namespace BrireNex.Core.Interfaces
{
    /// <summary>
    /// Hands out the data it holds as a list.
    /// </summary>
    public interface IDataProvider<T>
    {
        List<T> GetData();
        void Clear();
        void ClearAll();
    }
}
