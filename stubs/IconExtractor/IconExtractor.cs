/*
 * Small stand-in replacement for the outside library TKageyu.Utils.IconExtractor, with only the
 * member the program calls: the large icon of an .exe or .dll. Windows only at run time.
 */
using System.Drawing;

namespace TKageyu.Utils
{
    public static class IconExtractor
    {
        /// <summary>
        /// The first icon of the file at the system's large icon size, or null when the file has
        /// none.
        /// </summary>
        public static Icon ExtractIconLarge(string fileName)
        {
            return Icon.ExtractIcon(fileName, 0, false);
        }
    }
}
