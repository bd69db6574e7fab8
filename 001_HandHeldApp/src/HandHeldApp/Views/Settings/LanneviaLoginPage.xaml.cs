/*
 * Lets the user log in to the remote service, upload stored scans, download workshop settings,
 * request a signup by email and log out. The constructor clears the working scan, wires the tap
 * handlers and shows either the login or the logout box, depending on whether a credential cookie
 * is stored. Each time the page appears, it refreshes the upload count and, for non-direct
 * handhelds, runs an upload pass. Send is shared by the appear handler, the upload button and a
 * successful login, and the sending flag makes a second call return false while one is still
 * running.
 */
using RaltaVik._Xamarin;
using HandHeldApp.Controls;
using HandHeldApp.Helpers;
using System.Text;

namespace HandHeldApp.Views;

public partial class LanneviaLoginPage : Template
{
    public LanneviaLoginPage() : base(false)
    {
        InitializeComponent();
        // A failure during setup is only logged, so the page still builds, and the Appearing
        // subscription below is added either way.
        try
        {
            App.WorkingScan = null;
            AddTapEvents();
            ChangeLayout(IsLoggedIn());
        }
        catch (Exception e)
        {
            XamarinHelpers.Log(e);
        }
        this.Appearing += LanneviaLoginPage_AppearingAsync;
    }

    private async void LanneviaLoginPage_AppearingAsync(object? sender, EventArgs e)
    {
        RefreshUploadCount();
        // With a direct connection, the upload buttons are hidden and no upload is attempted.
        if (App.ConnectedHandHeld?.Type == HandHeldDevice.CommType.Direct)
        {
            Buttons.IsVisible = false;
            return;
        }
        Buttons.IsVisible = true;
        await Send();
    }

    /// <summary>
    /// Counts as logged in only when stored credentials have a non-empty cookie; any exception
    /// while reading them counts as logged out.
    /// </summary>
    private bool IsLoggedIn()
    {
        try
        {
            if (!String.IsNullOrEmpty(RaltaVik.ApiSettings.Credentials?.Cookie))
                return true;
        }
        catch { }
        return false;
    }

    private void ChangeLayout(bool isLoggedIn)
    {
        // Marshalled to the main thread because the login handler calls this from a background
        // task.
        XamarinHelpers.RunOnMainThread(() =>
        {
            if (isLoggedIn)
            {
                LoginBox.IsVisible = false;
                LogoutBox.IsVisible = true;
                // Credentials is only read on this branch, which follows a true IsLoggedIn check
                // or a successful login.
                LoggedInUser.Text = RaltaVik.ApiSettings.Credentials.LoginUser;
            }
            else
            {
                LoginBox.IsVisible = true;
                LogoutBox.IsVisible = false;
            }
        });
    }

    bool sending = false;
    public async Task<bool> Send()
    {
        // Does nothing and returns false when not logged in or when a send is already in progress.
        if (IsLoggedIn() && !sending)
        {
            sending = true;
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                var files = XamarinHelpers.ListScans(false);
                var total = files.Count;
                try
                {
                    int count = 0;
                    if (total > 0)
                    {
                        // The connecting popup and the connection attempt happen only when at
                        // least one scan is waiting.
                        await ShowPopup(App.Current.Translations.ConnectingPopup);
                        await App.TryConnectToInternet();
                        foreach (var file in files)
                        {
                            count++;
                            // Progress text appends the position, e.g. the third of ten files
                            // shows "3/10".
                            await ShowPopup(App.Current.Translations.ShowScan.SendingPopup + " " + count + "/" + total);
                            try
                            {
                                var scan = LanneVia.Scan.FromXmlFile(file.FullPath);
                                LanneVia.API.SendOnce(scan);
                                scan.Save();
                                XamarinHelpers.Log("UploadResult: " + scan.UploadResult);
                                int id;
                                // A result that parses as an int is not reported; any other text
                                // is collected for the alert shown after the loop.
                                var isInt = int.TryParse(scan.UploadResult, out id);
                                if (!isInt)
                                    stringBuilder.AppendLine(scan.UploadResult);
                                // After saving, the image data of the scan and its tyres is
                                // dropped, and each iteration ends with a forced generation-0
                                // collection, so memory does not build up across many files.
                                scan.PlateImage = null;
                                foreach (var tyre in scan.Tyres)
                                {
                                    tyre.Picture = null;
                                    tyre.Raw = null;
                                    tyre.Render = null;
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure on one file is recorded and the loop moves on to the
                                // next file.
                                stringBuilder.AppendLine(e.Message);
                                XamarinHelpers.Log(e);
                            }
                            GC.Collect(0, GCCollectionMode.Forced, true);
                        }

                    }
                }
                catch (Exception e)
                {
                    stringBuilder.AppendLine(e.Message);
                    XamarinHelpers.Log(e);
                }

                if (stringBuilder.Length > 0)
                    await DisplayAlert(App.Current.Translations.FailedPopup, stringBuilder.ToString(), App.Current.Translations.OkPopup);

                // Fewer listed scans than before means at least one was removed, e.g. 5 before and
                // 3 after, so the app returns to its first page.
                if (total > XamarinHelpers.ListScans(false).Count)
                    App.FirstPage();
                // Returns true even when some files failed; those failures only appear in the
                // alert.
                return true;
            }
            catch (Exception e)
            {
                XamarinHelpers.Log(e);
                await DisplayAlert(App.Current.Translations.LanneviaLogin.Failed, "", App.Current.Translations.OkPopup);
            }
            finally
            {
                // Runs on every path, so the popup is closed and the sending flag is cleared even
                // after an error.
                ClosePopup();
                sending = false;
            }
        }
        return false;
    }


    private void AddTapEvents()
    {
        UploadButton.AddTappedEvent(async (s, e) =>
        {
            await Send();
        });

        DownloadButton.AddTappedEvent(async (s, e) =>
        {
            // download workshop settings from api
            try
            {
                await ShowPopup(App.Current.Translations.ConnectingPopup);
                // The workshop download runs off the UI thread; settings are saved and the button
                // hidden only if it does not throw.
                await Task.Run(() => LanneVia.API.GetWorkshop());               
                AppSettings.Current.Save();
                DownloadButton.IsVisible = false;
            }
            catch (Exception ex)
            {
                XamarinHelpers.Log(ex);
                await DisplayAlert(App.Current.Translations.LanneviaLogin.Failed, ex.Message, App.Current.Translations.OkPopup);
            }
            finally
            {
                ClosePopup();
            }
        });

        LoginAndUploadButton.AddTappedEvent(async (s, e) =>
        {
            try
            {
                await ShowPopup(App.Current.Translations.ConnectingPopup);
                await App.TryConnectToInternet();
                await ShowPopup(App.Current.Translations.LanneviaLogin.LogingInPopup);
                // The login call runs on a background thread, so every UI change inside it goes
                // through the main thread.
                await Task.Run(async () =>
                {
                    try
                    {
                        if (LanneVia.API.Login(new LanneVia.Credentials(LoginContent.Text, PasswordContent.Text)))
                        {
                            AppSettings.Current.Save();
                            ChangeLayout(true);
                            // Send is awaited on the main thread, so the outer finally closes the
                            // popup only after the upload pass has finished.
                            await MainThread.InvokeOnMainThreadAsync(() => Send());
                        }
                        else
                        {
                            XamarinHelpers.RunOnMainThread(() =>
                            {
                                DisplayAlert(App.Current.Translations.LanneviaLogin.Failed, App.Current.Translations.LanneviaLogin.LoginOrPasswordIncorrect, App.Current.Translations.OkPopup);
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        XamarinHelpers.Log(e);
                        XamarinHelpers.RunOnMainThread(() =>
                        {
                            DisplayAlert(App.Current.Translations.LanneviaLogin.Failed, e.Message, App.Current.Translations.OkPopup);
                        });
                    }
                });
            }
            finally
            {
                ClosePopup();
            }
        });
    }

    /// <summary>
    /// Opens the device email composer with a prefilled signup template. Devices without email
    /// support get a fixed English message, and other errors are logged and shown.
    /// </summary>
    async void SignUp(object sender, EventArgs e)
    {
        try
        {
            var message = new Microsoft.Maui.ApplicationModel.Communication.EmailMessage
            {
                Subject = "Handheld App Signup",
                Body = "Company Name: " + Environment.NewLine +
                "Address: " + Environment.NewLine +
                "Contact Email: " + Environment.NewLine +
                "Contact Phone:",
                To = new List<string>() { "signup@vendor.example" }
            };
            await Email.ComposeAsync(message);
        }
        catch (Microsoft.Maui.ApplicationModel.FeatureNotSupportedException featureNotSupportedException)
        {
            _ = featureNotSupportedException;
            await DisplayAlert("", "Email not supported in this phone", App.Current.Translations.OkPopup);
        }
        catch (Exception ex)
        {
            XamarinHelpers.Log(ex);
            await DisplayAlert(App.Current.Translations.FailedPopup, ex.Message, App.Current.Translations.OkPopup);
            return;
        }
    }

    private void LogoutButtonClick(object sender, EventArgs e)
    {
        try
        {
            LanneVia.API.Logout();
        }
        catch (Exception ex)
        {
            XamarinHelpers.Log(ex);
        }
        finally
        {
            // Runs whether or not the remote logout succeeded, so local credentials are always
            // cleared, saved and replaced by the login layout.
            AppSettings.Current.Credentials.Clear();
            AppSettings.Current.Save();
            ChangeLayout(false);
        }
    }
}
