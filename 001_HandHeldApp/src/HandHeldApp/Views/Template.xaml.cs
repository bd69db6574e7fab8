/*
 * Provides a reusable page shell whose bindable properties fill and show or hide a status row,
 * header row, footer navigation bar and body area defined in the page's XAML. Each property's
 * change callback writes straight into named XAML elements, so setting a property in code or
 * markup is what updates the layout. The constructor records the newest instance in the static
 * Current, loads the footer icon file names, applies the back-button policy and wires footer taps.
 * Static battery and upload-count values feed UpdateInfos, which any code can trigger through
 * Current. Two overlay popups, one message and one arbitrary view, are shown and hidden on the
 * main thread.
 */
using FFImageLoading.Svg.Maui;
using HandHeldApp;
using HandHeldApp.Helpers;
using HandHeldApp.Models;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Template : ContentPage
    {
        /// <summary>
        /// Holds the most recently constructed Template; static helpers such as RefreshUploadCount
        /// act on this instance only.
        /// </summary>
        public static Template Current { get; private set; }

        public static BindableProperty ShowStatusBarProperty = BindablePropertyHelper.Create<Boolean, Template>("ShowStatusBar", false, OnShowStatusBarPropertyChanged);
        public bool ShowStatusBar
        {
            get { return (bool)GetValue(ShowStatusBarProperty); }
            set { SetValue(ShowStatusBarProperty, value); }
        }
        static void OnShowStatusBarPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            try
            {
                ((Template)bindable).StatusRowContent.IsVisible = (bool)newValue;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        public static BindableProperty HeaderProperty = BindablePropertyHelper.Create<string, Template>("Header", null, OnHeaderPropertyChanged);
        public string Header
        {
            get { return GetValue(HeaderProperty) as string; }
            set { SetValue(HeaderProperty, value); }
        }
        /// <summary>
        /// Any header assignment, even null, makes the header row visible; nothing here hides it
        /// again.
        /// </summary>
        static void OnHeaderPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            try
            {
                Template t = (Template)bindable;
                t.HeaderRowContent.IsVisible = true;
                t.BigText.Text = newValue as string;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        public static BindableProperty SubheaderProperty = BindablePropertyHelper.Create<string, Template>("Subheader", null, OnSubheaderPropertyChanged);
        public string Subheader
        {
            get { return GetValue(SubheaderProperty) as string; }
            set { SetValue(SubheaderProperty, value); }
        }
        /// <summary>
        /// Shares the header row with Header, so setting either property reveals both text slots.
        /// </summary>
        static void OnSubheaderPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            try
            {
                Template t = (Template)bindable;
                t.HeaderRowContent.IsVisible = true;
                t.SmallText.Text = newValue as string;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// Hide and DummyHide both hide the footer. Help shows the footer with all three icons in
        /// their not-selected state, because no icon comparison below matches it.
        /// </summary>
        public enum Bottom
        {
            Hide,
            Left,
            Center,
            Right,
            Help,
            DummyHide
        }
        public static BindableProperty FooterProperty = BindablePropertyHelper.Create<Bottom, Template>("Footer", Bottom.Hide, OnFooterPropertyChanged);
        public Bottom Footer
        {
            get { return (Bottom)GetValue(FooterProperty); }
            set { SetValue(FooterProperty, value); }
        }
        /// <summary>
        /// One-shot flag: when set, the next OnDisappearing saves AppSettings and clears it, so
        /// each save must be re-armed.
        /// </summary>
        public bool SaveSettingsOnDisappearing = false;
        /// <summary>
        /// Sets the separator and footer rows visible together, then picks the selected icon only
        /// for the matching side. Example: Center gives left not-selected, center selected, right
        /// not-selected. The icon names come from the static fields that LoadSVGs fills, so
        /// LoadSVGs must have run first.
        /// </summary>
        static void OnFooterPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            try
            {
                Template t = (Template)bindable;
                Bottom b = (Bottom)newValue;

                bool show = b != Bottom.Hide && b != Bottom.DummyHide;
                t.SeparatorRowContent.IsVisible = show;
                t.FooterRowContent.IsVisible = show;
                // Hidden footers skip the icon updates, so the icons keep whatever values they
                // last had.
                if (!show)
                    return;

                t.FooterLeftImage = b == Bottom.Left ? FooterLeftButtonSelected : FooterLeftButtonNotSelected;
                t.FooterCenterImage = b == Bottom.Center ? FooterCenterButtonSelected : FooterCenterButtonNotSelected;
                t.FooterRightImage = b == Bottom.Right ? FooterRightButtonSelected : FooterRightButtonNotSelected;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The flag is cleared even when Save throws, so a failed save is not retried on a
            // later disappear.
            if (SaveSettingsOnDisappearing)
            {
                try
                {
                    AppSettings.Current.Save();
                }
                catch (Exception ex)
                {
                    ex.Log();
                }
                SaveSettingsOnDisappearing = false;
            }
        }

        public static BindableProperty BodyProperty = BindablePropertyHelper.Create<View, Template>("Body", null, OnBodyPropertyChanged);
        public View Body
        {
            get { return GetValue(BodyProperty) as View; }
            set { SetValue(BodyProperty, value); }
        }
        static void OnBodyPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            try
            {
                ((Template)bindable).BodyContent.Content = newValue as View;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// setBackButton true blocks hardware back navigation and hides the footer for this page.
        /// </summary>
        public Template(bool setBackButton = false)
        {
            try
            {
                // A failure here is only logged, and setup continues, so later steps may act on
                // missing XAML elements and land in the second catch.
                InitializeComponent();
            }
            catch (Exception ex) {
                ex.Log();
            }

            try
            {
                // Each new page overwrites Current, so RefreshUploadCount and other static callers
                // always update the newest page.
                Current = this;
                BindingContext = App.Current;
                LoadSVGs();
                SetBackButton(setBackButton);

                // Footer starts as Hide, so the XAML footer rows may never have been hidden.
                // Switching to the equivalent DummyHide gives the property a new value, so
                // OnFooterPropertyChanged can run and hide those rows.
                if (Footer == Bottom.Hide)
                    Footer = Bottom.DummyHide;
                AddTapEvents();
                UpdateInfos();
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }
        /// <summary>
        /// Sets blockNavigation and, when blocking, hides the footer. The navigation bar shows only
        /// when navigation is not blocked and the platform is not Android.
        /// </summary>
        public void SetBackButton(bool blocked = false)
        {
            blockNavigation = blocked;
            if (blocked)
                Footer = Bottom.Hide;
            try
            {
                NavigationPage.SetHasNavigationBar(this, !blocked && DeviceInfo.Platform != DevicePlatform.Android);
            }
            catch { }
        }
        protected bool blockNavigation = false;
        /// <summary>
        /// Returning true consumes the back press, so a blocked page stays put. Otherwise the base
        /// handling runs and false lets the default back behaviour go ahead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (blockNavigation)
                return true;
            base.OnBackButtonPressed();
            return false;
        }
        /// <summary>
        /// Shared by all instances and written elsewhere; UpdateInfos only reads them.
        /// </summary>
        public static int LastBattery = 0, LastUploadCount = 0;
        /// <summary>
        /// Does nothing while no handheld is connected, so the status row keeps its previous state.
        /// The battery shows only for 1 to 100. For example, 57 gives "57%", while 0 or 120 gives
        /// an empty label. Exceptions are ignored so a status refresh cannot break the caller.
        /// </summary>
        public void UpdateInfos()
        {
            XamarinHelpers.RunOnMainThread(() =>
            {
                try {
                    if (App.ConnectedHandHeld == null)
                        return;
                    ShowStatusBar = true;
                    BatteryPercentage.Text = LastBattery <= 100 && LastBattery > 0 ? LastBattery.ToString() + "%" : "";
                    HHName.Text = App.ConnectedHandHeld?.Name;
                    LastUploadCountText.Text = LastUploadCount.ToString();
                }
                catch { }
            });
        }
        /// <summary>
        /// Counts the stored scans and pushes the count to Current. It needs a Template to have
        /// been constructed first, because Current is null until then.
        /// </summary>
        public static void RefreshUploadCount()
        {
            LastUploadCount = XamarinHelpers.ListScans(false).Count;
            Current.UpdateInfos();
        }
        static string FooterLeftButtonSelected, FooterLeftButtonNotSelected, FooterCenterButtonSelected, FooterCenterButtonNotSelected, FooterRightButtonSelected, FooterRightButtonNotSelected;
        /// <summary>
        /// Only assigns constant file names, so repeated calls from every constructor are harmless.
        /// It must run before any Footer change so the icon fields are not null.
        /// </summary>
        public static void LoadSVGs()
        {
            try
            {
                FooterLeftButtonNotSelected = "navigation_vehicle_scan_not_selected.svg";
                FooterLeftButtonSelected =    "navigation_vehicle_scan_selected.svg";

                FooterCenterButtonNotSelected = "navigation_history_not_selected.svg";
                FooterCenterButtonSelected =    "navigation_history_selected.svg";

                FooterRightButtonNotSelected = "navigation_settings_not_selected.svg";
                FooterRightButtonSelected =    "navigation_settings_selected.svg";
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// These defaults match the Left footer state before any Footer change; OneWay binding
        /// means the XAML image only reads the value.
        /// </summary>
        public static BindableProperty FooterLeftImageProperty = BindableProperty.Create("FooterLeftImage", typeof(string), typeof(Template), "navigation_vehicle_scan_selected.svg", BindingMode.OneWay, null, null);
        public String FooterLeftImage
        {
            get { return (String)GetValue(FooterLeftImageProperty); }
            set { SetValue(FooterLeftImageProperty, value); }
        }
        public static BindableProperty FooterCenterImageProperty = BindableProperty.Create("FooterCenterImage", typeof(string), typeof(Template), "navigation_history_not_selected.svg", BindingMode.OneWay, null, null);
        public String FooterCenterImage
        {
            get { return (String)GetValue(FooterCenterImageProperty); }
            set { SetValue(FooterCenterImageProperty, value); }
        }
        public static BindableProperty FooterRightImageProperty = BindableProperty.Create("FooterRightImage", typeof(string), typeof(Template), "navigation_settings_not_selected.svg", BindingMode.OneWay, null, null);
        public String FooterRightImage
        {
            get { return (String)GetValue(FooterRightImageProperty); }
            set { SetValue(FooterRightImageProperty, value); }
        }

        void AddTapEvents()
        {
            // Tapping anywhere on the content overlay closes every popup, not only the content
            // popup.
            ShowContentPopup.AddTappedEvent((s, e) => { ClosePopup(); });
            FooterLeftBox.AddTappedEvent((s, e) =>
            {
                // Tapping the left footer button always opens a new RegistrationPage through
                // PushFirstPage.
                PageExtensions.PushFirstPage(new RegistrationPage());
            });
            FooterCenterBox.AddTappedEvent(async (s, e) =>
            {
                // The processing popup is awaited and followed by a short delay, so the message is
                // drawn before OpenLastScan runs. The finally block closes it whether the scan
                // opened or the "no scan" alert was shown.
                await ShowPopup(App.Current.Translations.ProcessingPopup);
                await Task.Delay(100);
                try
                {
                    App.WorkingScan = XamarinHelpers.OpenLastScan();
                    await PageExtensions.Push(new ShowScanPage());
                }
                catch (Exception ex)
                {
                    _ = ex;
                    await DisplayAlert(App.Current.Translations.FailedPopup, App.Current.Translations.NoScanFoundPopup, App.Current.Translations.OkPopup);
                }
                finally
                {
                    ClosePopup();
                }
            });
            FooterRightBox.AddTappedEvent(async (s, e) =>
            {
                // Without a connected device, device selection comes first, and its callback opens
                // settings afterwards. Terms are pushed on top when the licence has not been
                // accepted, so they are seen before device selection.
                if (App.ConnectedHandHeld == null)
                {
                    await PageExtensions.Push(new SelectDevicePage(async () =>
                    {
                        await PageExtensions.Push(new SettingsPage());

                    }));
                    try
                    {
                        if (!AppSettings.Current.EulaAccepted)
                            await PageExtensions.Push(new TermsPage());
                    }
                    catch { }
                }
                else
                {
                    await PageExtensions.Push(new SettingsPage());
                }
            });
            FooterHelpBox.AddTappedEvent(async (s, e) =>
            {
                // Help is ignored for devices using the Direct communication type. Otherwise the
                // help address opens externally, and launch failures are swallowed.
                if (App.ConnectedHandHeld?.Type == Controls.HandHeldDevice.CommType.Direct)
                    return;
                String address = "https://help-library.example/library";
                try
                {
                    await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(address);
                }
                catch { }
            });
        }

        public static void UpdateStatusBarBackgroundColor()
        {
        }
        /// <summary>
        /// Replaces the overlay's children with the single given view. Unlike the message popups it
        /// returns at once, without waiting for the main thread.
        /// </summary>
        public void ShowPopup(View content)
        {
            XamarinHelpers.RunOnMainThread(() =>
            {
                ShowContentPopup.IsVisible = true;
                ShowContentPopupContent.Children.Clear();
                ShowContentPopupContent.Children.Add(content);
                return;
            });
        }
        /// <summary>
        /// Zero means the base font size has not been captured yet. ShowPopupWithLargeFont records
        /// it once, and ShowPopup restores it.
        /// </summary>
        double originalFontSize = 0;
        /// <summary>
        /// The TaskCompletionSource lets the caller await until the main-thread block has really
        /// run, and the extra 100 ms gives the popup time to render before slow work starts.
        /// </summary>
        public async Task ShowPopup(string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            XamarinHelpers.RunOnMainThread(() =>
            {
                Popup.IsVisible = true;
                MessageText2.IsVisible = false;
                // Resets any enlarged font left by ShowPopupWithLargeFont. Alignments set there
                // are not reset here, so they carry over to later popups.
                if (originalFontSize != 0)
                    messageText.FontSize = originalFontSize;
                messageText.Text = message;
                tcs.TrySetResult(true);  // Indicate completion
                return;
            });
            await tcs.Task;
            await Task.Delay(100);
        }
        /// <summary>
        /// Both lines use the base size plus 4. For example, a base of 16 gives 20. The base is
        /// captured only on the first call, so repeat calls do not keep growing the font.
        /// </summary>
        public async Task ShowPopupWithLargeFont(string message1, TextAlignment textAlignment1, string message2, TextAlignment textAlignment2)
        {
            var tcs = new TaskCompletionSource<bool>();
            XamarinHelpers.RunOnMainThread(() =>
            {
                int bigger = 4;
                if (originalFontSize == 0)
                    originalFontSize = messageText.FontSize;
                var fontSize = originalFontSize + bigger;

                Popup.IsVisible = true;
                MessageText2.IsVisible = true;
                messageText.Text = message1;
                messageText.FontSize = fontSize;
                messageText.HorizontalTextAlignment = textAlignment1;
                messageText2.Text = message2;
                messageText2.FontSize = fontSize;
                messageText2.HorizontalTextAlignment = textAlignment2;
                tcs.TrySetResult(true);  // Indicate completion
                return;
            });
            await tcs.Task;
            await Task.Delay(100);
        }
        /// <summary>
        /// Marshals to the main thread without waiting, so callers may continue before the popups
        /// are hidden. The second message line is hidden too, so the next ShowPopup starts from a
        /// single line.
        /// </summary>
        public void ClosePopup()
        {
            XamarinHelpers.RunOnMainThread(() =>
            {
                try
                {
                    if (MessageText2.IsVisible)
                        MessageText2.IsVisible = false;
                    Popup.IsVisible = false;
                    ShowContentPopup.IsVisible = false;
                }
                catch { }
            });
        }
    }
}
