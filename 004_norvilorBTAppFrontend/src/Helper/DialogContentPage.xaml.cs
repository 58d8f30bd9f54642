/*
 * Hosts a DialogView in a page. The constructor copies the view's title and closability, and caps
 * the view at 90% of the screen in any dimension where its DialogSize is larger than the display.
 * It then binds the page to itself and shows the view. Closing hands the same view back to
 * DialogHandler only when it is closable.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Helper
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DialogContentPage : ContentPage
    {
        public string DialogTitle { get; private set; }

        public bool IsClosable { get; private set; }

        public DialogContentPage(DialogView dialogView)
        {
            InitializeComponent();

            this.DialogTitle = dialogView?.Title;
            this.IsClosable = dialogView?.IsClosable ?? false;

            // A zero DialogSize skips the size cap.
            if (!dialogView.DialogSize.IsZero)
            {
                var size = dialogView.DialogSize;
                var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
                // The display gives pixels; requests are in device-independent units.
                var mainDisplayWidth = mainDisplayInfo.Width / mainDisplayInfo.Density;
                var mainDisplayHeight = mainDisplayInfo.Height / mainDisplayInfo.Density;
                if (mainDisplayWidth < size.Width)
                {
                    // For example, a dialog 500 wide on a screen 400 units wide gets a
                    // WidthRequest of 360.
                    dialogView.WidthRequest = CalculatePercentage(90, mainDisplayWidth);
                }

                if (mainDisplayHeight < size.Height)
                {
                    dialogView.HeightRequest = CalculatePercentage(90, mainDisplayHeight);
                }
            }

            // Binding to itself lets the XAML read DialogTitle and IsClosable.
            BindingContext = this;
            dialogContentView.Content = dialogView;
        }

        private void CloseDialogEvent(object sender, EventArgs e)
        {
            if (IsClosable)
            {
                DialogHandler.CloseDialog(dialogContentView.Content as DialogView, Navigation);
            }
        }

        private double CalculatePercentage(int percentage, double total)
        {
            // Rounds to whole units, for example 90% of 683.5 is 615.15, which becomes 615.
            return Math.Round((percentage / 100.0) * total);
        }
    }
}
