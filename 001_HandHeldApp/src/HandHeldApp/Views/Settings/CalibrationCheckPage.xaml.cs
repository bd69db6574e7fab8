/*
 * Shows the handheld's last calibration-check date and pass/fail result, and lets the user start a
 * new check. Page appearance and a downward swipe both call GetCalibrationCheck, which asks the
 * driver off the UI thread only when no LastCalibrationInfo is cached, then fills the labels.
 * StartCalibrationCheck refuses to start unless the battery is above 50%, shows a popup while the
 * driver's CheckCalibration runs, then redisplays the result.
 */
using HandHeldApp.Helpers;
using RaltaVik;
using RaltaVik._Xamarin;
using RaltaVik.HandHeld;

namespace HandHeldApp.Views
{
    public partial class CalibrationCheckPage : Template
    {
        public CalibrationCheckPage() : base(false)
        {
            InitializeComponent();
            try
            {
                Appearing += CalibrationCheckPage_Appearing;
                Body.AddSwipeEvent(Microsoft.Maui.SwipeDirection.Down, 20, (o, e) =>
                {
                    GetCalibrationCheck();
                });
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        void CalibrationCheckPage_Appearing(object sender, EventArgs e)
        {
            GetCalibrationCheck();
        } 

        /// <summary>
        /// Gets the last calibration check performed.
        /// </summary>
        async void GetCalibrationCheck()
        {
            try
            {
                // The device is queried only while nothing is cached; a failed query is logged and
                // leaves the info null, so the return below leaves the labels untouched.
                if (App.HandHeldDriver.LastCalibrationInfo == null)
                    await Task.Run(() => App.HandHeldDriver.GetCalibrationCheck());
            }
            catch (Exception ex)
            {
                Logger.External(nameof(GetCalibrationCheck), ex);
            }
            
            if (App.HandHeldDriver.LastCalibrationInfo == null) return;
            XamarinHelpers.RunOnMainThread(() =>
            {
                CalibDate.Text = App.HandHeldDriver.LastCalibrationInfo.LastFieldCalibrationDate.ToLocalTime().ToShortDateString();
                CalibResult.Text = App.HandHeldDriver.LastCalibrationInfo.Result ? App.Current.Translations.CalibrationCheck.Pass : App.Current.Translations.CalibrationCheck.Fail;
            });
        }

        async void StartCalibrationCheck(object sender, EventArgs e)
        {
            // Example: LastBattery 50 shows the charge alert ending "50% [50]" and returns, while
            // 51 proceeds to the check.
            if (LastBattery <= 50)
            {
                await DisplayAlert(App.Current.Translations.FailedPopup, App.Current.Translations.PleaseChargeBattery + " " + 50.ToString() + "% [" + LastBattery.ToString() + "]", App.Current.Translations.OkPopup);
                return;
            }

            try
            {
                await ShowPopup(App.Current.Translations.CalibrationCheck.CalibrationInProcessPopup);
                await Task.Run(() => App.HandHeldDriver.CheckCalibration(null));
                // Not awaited, so ClosePopup may run before the labels change; GetCalibrationCheck
                // logs its own driver errors instead of throwing here.
                GetCalibrationCheck();
            }
            catch (Exception ex)
            {
                ex.Log();
                // Dashes replace the shown values when the check fails.
                CalibDate.Text = "-";
                CalibResult.Text = "-";
            }
            finally
            {
                ClosePopup();   
            }            
        }
    }
}
