/*
 * Compiled-XAML Xamarin.Forms page whose bindings resolve against a SimulatorDialogVM given this
 * page's Navigation.
 */
using Xamarin.Forms;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SimulatorDialog : ContentPage
	{
		public SimulatorDialog ()
		{
			// The view model is assigned before InitializeComponent, so XAML bindings find their
			// context as soon as they are created.
			this.BindingContext = new SimulatorDialogVM(Navigation);

			InitializeComponent ();
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
		}

	}
}
