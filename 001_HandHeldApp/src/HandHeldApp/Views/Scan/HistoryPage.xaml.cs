/*
 * Lists the saved scan XML files in the Scans folder and lets the user open or delete one. Opening
 * loads the file into App.WorkingScan before pushing ShowScanPage, and deleting refreshes the
 * list.
 */
using System.Threading.Tasks;
using System.Timers;
using LanneVia;
using RaltaVik;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views
{
	public partial class HistoryPage : Template
	{
		public HistoryPage() : base(false)
		{
			InitializeComponent();

			try
			{
				// Reloading on every Appearing keeps the list current when the user returns to
				// this page.
				this.Appearing += async (o, e) => await DisplayList();
			}
			catch (Exception ex)
			{
				XamarinHelpers.Log(ex);
			}
		}

		public Task DisplayList()
		{
			MyListView.ItemsSource = ScanFileMeta.ListScans(Path.Combine(XamarinHelpers.PlatformHelper.RootPath, "Scans"), true, SearchOption.TopDirectoryOnly, "*.xml");

			return Task.Delay(10);
		}

		private async void MyListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			try
			{
				// Clearing SelectedItem in the finally block raises this event again with null,
				// which is ignored here.
				if (e.SelectedItem == null) return;
				if (e.SelectedItem is not ScanFileMeta sfm) return;

				var result = await DisplayActionSheet(App.Current.Translations.SelectDevice.AddHandHeldPopup, App.Current.Translations.CancelPopup, null, "Open", "Delete");
				if (result == "Open")
				{
					await ShowPopup(App.Current.Translations.ProcessingPopup);
					await Task.Delay(100);
					App.WorkingScan = LanneVia.Scan.FromXmlFile(sfm.FullPath);
					await PageExtensions.Push(new ShowScanPage());
				}
				else if (result == "Delete")
				{
					if (await DisplayAlert("Delete", sfm.Vrn, App.Current.Translations.OkPopup, App.Current.Translations.CancelPopup))
					{
						File.Delete(sfm.FullPath);
						await DisplayList();
					}
				}
			}
			catch (Exception)
			{
				await DisplayAlert(
					App.Current.Translations.FailedPopup,
					App.Current.Translations.NoScanFoundPopup,
					App.Current.Translations.OkPopup);
			}
			finally
			{
				// Clearing the selection lets the same row be tapped again.
				ClosePopup();
				((ListView)sender).SelectedItem = null;
			}
		}
	}
}
