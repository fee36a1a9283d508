/*
 * Start screen window that creates a SplashScreenServices for itself once its content has
 * rendered.
 */
using System;
using System.Windows;
using ZENLAVO.SelvoLin.Services;

namespace ZENLAVO.SelvoLin.GUI
{
    /// <summary>
    /// GUI for the start screen.
    /// </summary>
    public partial class StartScreen : Window
    {
        public StartScreen()
        {
            InitializeComponent();
        }

        private void FrmSplashScreen_ContentRendered(object sender, EventArgs e)
        {
            // The instance is not stored; only the window is passed to it.
            new SplashScreenServices(this);
        }
    }
}
