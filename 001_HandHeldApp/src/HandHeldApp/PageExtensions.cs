namespace HandHeldApp
{
    public static class PageExtensions
    {
        /// <summary>Opens the page on top of the app's navigation stack.</summary>
        public static Task Push(this Page page)
        {
            return MainThread.InvokeOnMainThreadAsync(() => App.Navigation.PushAsync(page));
        }

        /// <summary>Starts a new navigation stack with the page at its root.</summary>
        public static void PushFirstPage(this Page page)
        {
            MainThread.BeginInvokeOnMainThread(() => App.Navigation = new NavigationPage(page));
        }
    }
}
