/*
 * One running process of an application, as the statistics grid shows it.
 */
namespace BrireNex.Core.Types
{
    public class ProcessCard : NetStatProvider
    {
        public ProcessCard(ProcessInfo info)
        {
            this.Info = info;
        }

        public ProcessInfo Info { get; private set; }

        public override string Information
        {
            get { return "{0} ({1})".FormatFor(this.Info.Name, this.Info.Id); }
        }
    }
}
