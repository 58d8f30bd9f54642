/*
 * Shows the FAQ page: it builds its XAML view first, then binds it to a FAQVM that receives this
 * page's navigation.
 */
using Xamarin.Forms;

using norvilor.BTApp.Frontend.ViewModel;

using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FAQPage : ContentPage
    {
        public FAQPage()
        {
            InitializeComponent();

            this.BindingContext = new FAQVM(this.Navigation);
        }
    }
}
