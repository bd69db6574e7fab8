/*
 * Keeps three two-sided switches on the settings page in step with AppSettings.Current: the tread
 * depth unit, the distance units, and whether the 3D render file is deleted after a PDF report.
 * The constructor builds the UI, copies the stored values onto the switches, then attaches
 * handlers that write each toggle back and set SaveSettingsOnDisappearing. The left side means
 * millimetres, kilometres or yes; any other stored value shows the right side.
 */
using System;
using Microsoft.Maui.Controls.Xaml;
using LanneVia;
using RaltaVik._Xamarin;

namespace HandHeldApp.Views
{
    /// <summary>General program settings</summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GeneralSettingsPage : Template
    {
        /// <summary>Base constructor</summary>
        public GeneralSettingsPage() :
            base(false)
        {
            InitializeComponent();

            // Any exception is logged and the page is still built; if LoadSettings throws,
            // AddEvents never runs and toggles are not written back.
            try
            {
                LoadSettings();

                // Handlers are attached only after the switches are set from stored values, so no
                // change event raised during loading reaches them.
                AddEvents();
            }
            catch (Exception ex) { ex.Log(); }
        }

        #region Event handling

        /// <summary>Attach the switch event handlers</summary>
        private void AddEvents()
        {
            DepthUnitSwitch.SelectedSideChanged +=
                (o, e) =>
                {
                    // Right maps to inches, so any stored unit other than millimetres becomes
                    // inches once the user toggles this switch.
                    AppSettings.Current.Workshop.TreadDepthUnit = e.SelectedSide ==
                    Controls.SwitchButtonView.SwitchSide.Left ?
                        MeasurementUnits.Millimetres :
                        MeasurementUnits.Inches;

                    // No save happens here; this handler only sets the flag.
                    SaveSettingsOnDisappearing = true;
                };

            OdoSwitch.SelectedSideChanged +=
                (o, e) =>
                {
                    // Any side other than Left is stored as miles.
                    AppSettings.Current.Whoami.DistanceUnits = e.SelectedSide ==
                    Controls.SwitchButtonView.SwitchSide.Left ?
                        MeasurementUnits.Kilometres :
                        MeasurementUnits.Miles;

                    SaveSettingsOnDisappearing = true;
                };

            DeleteAfterSendSwitch.SelectedSideChanged +=
                (o, e) =>
                {
                    // This toggle changes AppSettings.Current directly, not the Workshop or Whoami
                    // sections.
                    AppSettings.Current.Delete3DRenderFileAfterCreatingPdfReport =
                    e.SelectedSide ==
                    Controls.SwitchButtonView.SwitchSide.Left ?
                        YesNo.Yes : YesNo.No;

                    SaveSettingsOnDisappearing = true;
                };
        }

        #endregion

        #region Data loading

        /// <summary>Load cached data</summary>
        private void LoadSettings()
        {
            /// Tread Depth Units ///
            DepthUnitSwitch.SelectedSide =
                AppSettings.Current.Workshop.TreadDepthUnit == MeasurementUnits.Millimetres ?
                    Controls.SwitchButtonView.SwitchSide.Left :
                    Controls.SwitchButtonView.SwitchSide.Right;

            /// Odometer Units ///
            OdoSwitch.SelectedSide =
                AppSettings.Current.Whoami.DistanceUnits == MeasurementUnits.Kilometres ?
                    Controls.SwitchButtonView.SwitchSide.Left :
                    Controls.SwitchButtonView.SwitchSide.Right;

            /// Delete file After tyre template created ///
            DeleteAfterSendSwitch.SelectedSide =
                AppSettings.Current.Delete3DRenderFileAfterCreatingPdfReport == YesNo.Yes ?
                    Controls.SwitchButtonView.SwitchSide.Left :
                    Controls.SwitchButtonView.SwitchSide.Right;
        }

        #endregion
    }
}
