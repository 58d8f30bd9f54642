/*
 * Provides a title-bar view for a details page, with the title held in a PageTitle bindable
 * property. The constructor makes the view the binding context of its lblTitle label, so that
 * label's bindings resolve against this view's properties.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Controls
{
    /// <summary>
    /// The Title Bar for the Details Page
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LubricatorDetailsPageTitleView : ContentView
    {
        /// <summary>
        /// Defaults to an empty string and binds two-way unless a binding specifies otherwise.
        /// </summary>
        public static readonly BindableProperty PageTitleProperty = BindableProperty.Create("PageTitle", typeof(string), typeof(LubricatorDetailsPageTitleView), "", propertyChanged: PageTitlePropertyChanged, defaultBindingMode: BindingMode.TwoWay);

        public LubricatorDetailsPageTitleView()
        {
            InitializeComponent();

            // Without this, the label would inherit whatever binding context the view gets from
            // its parent.
            lblTitle.BindingContext = this;
        }

        #region Bindable Properties

        public string PageTitle
        {
            get => (string)GetValue(PageTitleProperty);
            set => SetValue(PageTitleProperty, value);
        }

        private static void PageTitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue != null)
            {
                LubricatorDetailsPageTitleView titleView = (LubricatorDetailsPageTitleView)bindable;
                // This writes back the value just stored; Xamarin.Forms raises no change for an
                // equal value, so this does not recurse. Null values are skipped.
                titleView.PageTitle = newValue.ToString();
            }
        }
        #endregion
    }
}
