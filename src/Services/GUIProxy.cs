/*
 * Lets service code update whichever main window is open, Admin or User, without knowing which.
 * The constructor used fixes the target, and every method forwards to the matching control or
 * member on that window. All calls touch WPF controls, so they must run on that window's UI
 * thread.
 */
using System.Windows;

namespace ZENLAVO.SelvoLin.Services {

    using GUI;
    using Models;

    internal class GUIProxy {

        private Admin Admin;

        private User User;

        /// <summary>
        /// Set once by the constructor; the field for the other window stays null.
        /// </summary>
        private bool IsAdmin;

        internal GUIProxy(Admin admin) {
            Admin = admin;
            IsAdmin = true;
        }

        internal GUIProxy(User user) {
            User = user;
            IsAdmin = false;
        }

        internal Window GetWindow() {
            if(IsAdmin) {
                return Admin;
            }

            return User;
        }

        internal void UpdateStatusMessage(string content) {
            if(IsAdmin) {
                Admin.lblStatus.Content = content;
            }
            else {
                User.lblStatus.Content = content;
            }
        }

        internal void UpdateStartButtonContent(string content) {
            if(IsAdmin) {
                Admin.btnAction.Content = content;
            }
            else {
                User.btnAction.Content = content;
            }
        }

        internal void UpdateAppState(AppState state) {
            if(IsAdmin) {
                Admin.State = state;
            }
            else {
                User.State = state;
            }
        }

        /// <summary>
        /// true enables and false disables the target window's controls.
        /// </summary>
        internal void ToggleControls(bool toggle) {
            if(toggle) {
                if(IsAdmin) {
                    Admin.EnableControls();
                }
                else {
                    User.EnableControls();
                }
            }
            else {
                if(IsAdmin) {
                    Admin.DisableControls();
                }
                else {
                    User.DisableControls();
                }
            }
        }

        /// <summary>
        /// The bar changes only when its mode differs from the request. Leaving indeterminate mode
        /// also resets Value to 0, so the next determinate update starts from empty.
        /// </summary>
        internal void ToggleProgressBarIndeterminate(bool toggle) {
            if(toggle) {
                if(IsAdmin) {
                    if(!Admin.ProgressBar.IsIndeterminate) {
                        Admin.ProgressBar.IsIndeterminate = toggle;
                    }
                }
                else {
                    if(!User.ProgressBar.IsIndeterminate) {
                        User.ProgressBar.IsIndeterminate = toggle;
                    }
                }
            }
            else {
                if(IsAdmin) {
                    if(Admin.ProgressBar.IsIndeterminate) {
                        Admin.ProgressBar.IsIndeterminate = toggle;
                        Admin.ProgressBar.Value = 0;
                    }
                }
                else {
                    if(User.ProgressBar.IsIndeterminate) {
                        User.ProgressBar.IsIndeterminate = toggle;
                        User.ProgressBar.Value = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The value is passed through as given; nothing here clamps it to the bar's range.
        /// </summary>
        internal void UpdateProgressBarValue(int value) {
            if(IsAdmin) {
                Admin.ProgressBar.Value = value;
            }
            else {
                User.ProgressBar.Value = value;
            }
        }
    }
}
