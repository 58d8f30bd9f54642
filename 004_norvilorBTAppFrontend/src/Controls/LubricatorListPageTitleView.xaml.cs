/*
 * A Xamarin.Forms title view that exposes a two-way bindable page title, with the title label
 * bound to the control itself instead of the page's data.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LubricatorListPageTitleView : ContentView
    {
        /// <summary>
        /// The default is an empty string, and the default two-way mode sends changes made on the
        /// control back to the bound source.
        /// </summary>
        public static readonly BindableProperty PageTitleProperty = BindableProperty.Create(
            nameof(PageTitle),
            typeof(string),
            typeof(LubricatorListPageTitleView),
            "",
            propertyChanged: PageTitlePropertyChanged,
            defaultBindingMode: BindingMode.TwoWay
        );

        public LubricatorListPageTitleView()
        {
            InitializeComponent();
            // Without this, the label would inherit the page's binding context and could not reach
            // this control's properties.
            lblTitle.BindingContext = this;
        }

        public string PageTitle
        {
            get => (string) GetValue(PageTitleProperty);
            set => SetValue(PageTitleProperty, value);
        }

        private static void PageTitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Null is ignored. Any other value is written back as its string form, and writing an
            // equal value raises no further change.
            if (newValue != null) ((LubricatorListPageTitleView) bindable).PageTitle = newValue.ToString();
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
        }
    }
}
