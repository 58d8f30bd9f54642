using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages
{
    /// <summary>
    /// One stored version of a lubricator, as picked in the history list.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LubricatorHistoryDetailPage : ContentPage
    {
        public LubricatorHistoryDetailPage(LubricatorHistoryListItemVM lubricatorHistory)
        {
            InitializeComponent();

            BindingContext = new LubricatorHistoryDetailPageVM(lubricatorHistory, Navigation);
        }
    }
}
