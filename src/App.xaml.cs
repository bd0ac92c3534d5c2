/*
 * Shuts the application down at startup when another process named VDM.Manager_V3 is running;
 * otherwise startup proceeds normally.
 */
using System.Diagnostics;
using System.Windows;

namespace VDM
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Process[] processes = Process.GetProcessesByName("VDM.Manager_V3");
            if (processes.Length > 1)
            {
                Current.Shutdown();
            }
            else if (processes.Length == 1 && processes[0].Id != Process.GetCurrentProcess().Id)
            {
                Current.Shutdown();
            }
            else
            {
                // Reached with no match, or when the single match is this process itself.
                base.OnStartup(e);
            }
        }
    }
}
