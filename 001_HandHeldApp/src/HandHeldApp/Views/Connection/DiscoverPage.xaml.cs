/*
 * Runs network discovery of a handheld off the UI thread behind a popup, then connects to the
 * found device or allows a retry.
 */
using System;
using System.Threading.Tasks;
using HandHeldApp.Views;

namespace HandHeldApp.Views
{
    public partial class DiscoverPage : Template
    {
        public DiscoverPage() : base(false)
        {
            InitializeComponent();
        }
        public async void RunDiscover(object sender = null, EventArgs e = null)
        {
            try
            {
                await ShowPopup(App.Current.Translations.ConnectingPopup);
                DiscoverButton.IsEnabled = false;
                var handheld = await Task.Run(() =>
                {
                    return RaltaVik.HandHeld.TcpDeviceCommunication.Discover();

                });

                if (handheld != null)
                {
                    App.ConnectFromNetwork(handheld.IP, handheld.Name);
                }
                else
                {
                    // The button is re-enabled only when no device is found, so the user can try
                    // again.
                    DiscoverButton.IsEnabled = true;
                }
            }
            finally
            {
                // In finally so the popup is closed even when discovery throws.
                ClosePopup();
            }
        }
    }
}
