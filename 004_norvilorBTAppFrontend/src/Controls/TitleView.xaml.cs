/*
 * Code-behind for a title view with a PageTitle bindable property that defaults to an empty string
 * and binds two-way by default. The constructor sets lblTitle's binding context to the view
 * itself, so bindings on that label resolve against this view's properties.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace norvilor.BTApp.Frontend.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TitleView : ContentView
    {
        public static readonly BindableProperty PageTitleProperty = BindableProperty.Create("PageTitle", typeof(string), typeof(TitleView), "", propertyChanged: PageTitlePropertyChanged, defaultBindingMode: BindingMode.TwoWay);

        public TitleView()
        {
           InitializeComponent();

            // lblTitle.BindingContext is null without the following Line!
            lblTitle.BindingContext = this;
        }


        /// <summary>
        /// Writes newValue's string form back into PageTitle; for a string this equals the stored
        /// value, so SetValue raises no further change, and a null value is skipped.
        /// </summary>
        private static void PageTitlePropertyChanged(BindableObject bindable, Object oldValue, Object newValue)
        {
            if (newValue != null)
                ((TitleView)bindable).PageTitle = newValue.ToString();
        }

        public string PageTitle
        {
            get { return (string)GetValue(PageTitleProperty); }
            set { SetValue(PageTitleProperty, value); }
        }
    }
}
