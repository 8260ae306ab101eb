/*
 * Licence window that binds to a LicenseViewModel and handles its two kinds of hyperlink. Update
 * and manage links go to UpdateService. Support mail links open through the shell.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;
using TelleNor.Addin.Licensing;

namespace TelleNor.Addin.Windows.License
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow(LicenseViewModel viewModel)
        {
            InitializeComponent();
            // All bindings and commands come from the given view model.
            DataContext = viewModel;
        }

        private void OnUpdateLink(object sender, RequestNavigateEventArgs e)
        {
            UpdateService.Open(e.Uri?.AbsoluteUri);
            // Marking the event handled keeps the hyperlink from navigating a second time.
            e.Handled = true;
        }

        // Support mail link: opens the default mail client for a recovery request.
        // Failures to start it are ignored.
        private void OnSupportLink(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Shell execute hands a mailto link to the default mail client.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Win32Exception)
            {
            }
            catch (InvalidOperationException)
            {
            }

            e.Handled = true;
        }
    }
}
