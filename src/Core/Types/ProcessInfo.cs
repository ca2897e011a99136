/*
 * What the socksification component needs to know of a process: its id, name and executable path.
 */
namespace BrireNex.Core.Types
{
    public class ProcessInfo
    {
        /// <summary>
        /// Process id; 0 until the process runs.
        /// </summary>
        public int Id { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }
    }
}
