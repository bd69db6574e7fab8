using Android.Content;
using Android.Views.InputMethods;

namespace HandHeldApp.Helpers
{
    public static class KeyboardHelper
    {
        /// <summary>Hides the soft keyboard and takes the focus off the entry that had it.</summary>
        public static void DismissKeyboard()
        {
            // This is null before an activity exists, and the ?. turns that case into a return.
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            var view = activity?.CurrentFocus;
            // With nothing focused there is no keyboard to hide.
            if (view == null)
                return;

            var inputMethodManager = activity.GetSystemService(Context.InputMethodService) as InputMethodManager;
            inputMethodManager?.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
            // Focus is cleared after hiding, so the entry no longer holds it.
            view.ClearFocus();
        }
    }
}
