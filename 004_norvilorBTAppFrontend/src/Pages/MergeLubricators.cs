/*
 * Builds a compiled-XAML page whose bindings read from a MergeLubricatorsVM made from the given
 * navigation and lubricator.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MergeLubricators : ContentPage {
        private INavigation navigation;

        public MergeLubricators(INavigation navigation, Lubricator lubricator) {
            InitializeComponent();
            this.navigation = navigation;
            // Assigning BindingContext after InitializeComponent makes the bindings declared in
            // XAML resolve against this view model.
            BindingContext = new MergeLubricatorsVM(navigation, lubricator);
        }
    }
}
