/*
 * Shows a profile's installed proxy (address, type, place, ping, DNBL, last used) and its speed.
 * Every 2 seconds, the statistics period, the profile's download and upload speeds (KB/s) are
 * added to the SpeedGrapf; closing the window stops the sampling and the graph's timer.
 */
using System;
using System.Windows.Threading;
using BrireNex.Core.Types;

namespace BrireNex.Views
{
    public partial class ProfileDetails
    {
        private readonly Profile profile;

        private readonly DispatcherTimer speedTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(2) };

        public ProfileDetails(Profile profile)
        {
            InitializeComponent();

            this.profile = profile;
            DataContext = profile;

            speedTimer.Tick += (s, e) =>
            {
                speedGraph.AddDownloadNode(this.profile.Download);
                speedGraph.AddUploadNode(this.profile.Upload);
            };
            speedTimer.Start();

            Closed += (s, e) =>
            {
                speedTimer.Stop();
                speedGraph.Dispose();
            };
        }
    }
}
