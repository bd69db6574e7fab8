/*
 * A XAML-compiled page whose return handler moves on to discovery by pushing a new DiscoverPage.
 */
using Microsoft.Maui.Controls.Xaml;

namespace HandHeldApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PreDiscoverPage : Template
    {
        public PreDiscoverPage() : base(false)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The defaulted arguments let code call this directly as well as from an event, and each
        /// call pushes a fresh page.
        /// </summary>
        public async void PressedReturn(object? sender = null!, EventArgs? e = null!)
            => await PageExtensions.Push(new DiscoverPage());
    }
}
