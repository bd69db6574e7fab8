/*
 * Shows the license terms page: one button opens the EULA, and the other records acceptance in
 * saved settings and then closes the page.
 */
namespace HandHeldApp.Views;

using System.Diagnostics.CodeAnalysis;

public partial class TermsPage : Template
{
	public TermsPage() : base(false)
    {
        InitializeComponent();

        ReadEulaButton.Clicked += async (o, e) =>
        {
            await App.PrintEULA();
        };

        AcceptButton.Clicked += (o, e) =>
        {
            // The flag is set before Save so the stored settings include the acceptance.
            AppSettings.Current.EulaAccepted = true;
            AppSettings.Current.Save();

            Navigation.PopAsync();
        };
    }
}
