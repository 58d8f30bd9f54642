/*
 * Provides a navigation bar view with a bindable back-button flag and a logo tap that can open a
 * modal simulator dialog. The constructor binds the logo and back label to the control itself, so
 * their XAML bindings read its own properties.
 */
using System.Windows.Input;
using norvilor.BTApp.Foundation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationBar : ContentView
    {
        /// <summary>
        /// Defaults to true, so the back button shows unless a page sets it false. Two-way mode
        /// lets changes made inside the control flow back to the bound source.
        /// </summary>
        public static readonly BindableProperty IsBackButtonVisibleProperty = BindableProperty.Create(nameof(IsBackButtonVisible), typeof(bool), typeof(NavigationBar), true, defaultBindingMode: BindingMode.TwoWay, propertyChanged: IsBackButtonVisiblePropertyChanged);

        public NavigationBar()
        {
            InitializeComponent();

            // Without this, these elements would inherit the page's binding context and miss the
            // control's own properties.
            imgPermaLogo.BindingContext = this;
            lblBack.BindingContext = this;
        }

        public bool IsBackButtonVisible
        {
            get { return (bool)GetValue(IsBackButtonVisibleProperty); }
            set { SetValue(IsBackButtonVisibleProperty, value); }
        }

        public Thickness permaLogoMargin
        {
            get
            {
                // Android phones get a 20-unit right margin; every other idiom or platform gets
                // 10.
                if (Device.Idiom == TargetIdiom.Phone && Device.RuntimePlatform == Device.Android)
                {
                    return new Thickness(0, 0, 20, 0);
                }
                else
                {
                    return new Thickness(0, 0, 10, 0);
                }
            }
        }

        private static void IsBackButtonVisiblePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue != null)
            {
                (bindable as NavigationBar).IsBackButtonVisible = (bool)newValue;
            }
        }

        /// <summary>
        /// Each read builds a new Command, and executing it ignores the command parameter.
        /// </summary>
        public System.Windows.Input.ICommand InvokeSimulatorWindowCommand { get { return new Command(c => InvokeSimulatorWindowCommandAction()); } }

        /// <summary>
        /// The hidden gesture: a double tap on the logo opens the simulator, unless the bar is
        /// disabled (as on the login page).
        /// </summary>
        private void imgPermaLogo_Tapped(object sender, System.EventArgs e)
        {
            if (IsEnabled)
            {
                imgPermaLogo.OpenSimulatorWindow();
            }
        }

        public void InvokeSimulatorWindowCommandAction()
        {
            // The push is not awaited, so the log line runs without waiting for the dialog to
            // appear.
            Navigation.PushModalAsync(new SimulatorDialog());
            Logging.Instance.Log($"Simulator window opened");
        }
    }
}
