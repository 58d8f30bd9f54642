using norvilor.BTApp.Frontend.Controls;
using norvilor.BTApp.Frontend.ViewModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages
{
    /// <summary>
    /// page that shows the application log provided by ApplicationLogVM
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ApplicationLog : ContentPage
    {
        public ApplicationLog()
        {
            // Assigned before InitializeComponent, so the XAML bindings resolve against this view
            // model as they are created.
            this.BindingContext = new ApplicationLogVM();
            InitializeComponent();
        }
    }
}
