/*
 * Application startup hook: after the base OnStartup has run, it constructs a Minidump instance
 * and keeps no reference to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.ServiceProcess;
namespace DorriTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            new Minidump();
        }
    }
}
