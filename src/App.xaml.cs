/*
 * Startup handler that creates and shows the start screen as the application's first window.
 */
using System.Windows;

namespace ZENLAVO.SelvoLin {
    public partial class App : Application { 
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var window = new GUI.StartScreen();
            window.Show();
        }
    }
}
