/*
 * Fills a fixed 1200 by 400 error window with a title, a bold heading and read-only scrollable
 * text, and ends the whole process when it closes.
 */
using System.Windows;

namespace BrireNex.Views
{
    public partial class UnhandledExceptionWindow
    {
        public UnhandledExceptionWindow(string WindowTitle, string Header, string Description, MessageBoxImage Icon, Application app)
        {
            InitializeComponent();
            Title = WindowTitle;
            txtLongHead.Text = Header;
            txtDesc.Text = Description;
            Width = 1200;
            Height = 400;

            // Closing this window kills the current process outright, so the application stops
            // rather than carrying on without the window.
            this.Closed += (s, e) =>
            {
                System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                currentProcess.Kill();
            };
        }
    }
}
