/*
 * Texts the program shows for names it makes itself.
 */
namespace BrireNex.Properties
{
    internal static class TextResources
    {
        public static string DefaultProfileName
        {
            get { return "Default"; }
        }

        public static string Unnamed
        {
            get { return "Unnamed"; }
        }
    }
}
