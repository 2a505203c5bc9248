/*
 * Keeps the process's command-line arguments so the main window can read them when it loads.
 */
using System.Windows;

namespace Updater
{
    public partial class App
    {
        public string[] StartupArgs { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            StartupArgs = e.Args;

            base.OnStartup(e);
        }
    }
}
