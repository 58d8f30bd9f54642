/*
 * An Image with a bindable command. Calling OpenSimulatorWindow runs that command with an empty
 * string as its parameter, but only while the control is enabled.
 */
using System.Windows.Input;

using Xamarin.Essentials;
using Xamarin.Forms;


namespace norvilor.BTApp.Frontend.Controls
{
    public class HiddenGestureImage : Image
    {
        // Command property
        public static BindableProperty OpenSimulatorWindowCommandProperty =
            BindableProperty.Create("OpenSimulatorWindowCommand",
                                     typeof(ICommand),
                                     typeof(HiddenGestureImage),
                                     null,
                                     BindingMode.TwoWay);

        // Command property wrapper
        public ICommand OpenSimulatorWindowCommand
        {
            get { return (ICommand)GetValue(OpenSimulatorWindowCommandProperty); }
            set { SetValue(OpenSimulatorWindowCommandProperty, value); }
        }

        public void OpenSimulatorWindow()
        {
            if (this.IsEnabled)
            {
                // A command must be assigned before this runs, because the property defaults to
                // null.
                OpenSimulatorWindowCommand.Execute("");
            }
        }

        public HiddenGestureImage()
        {
        }
    }
}
