namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Foundation.Interfaces;
    using norvilor.BTApp.Frontend.ViewModel.Base;
    using Xamarin.Forms;

    /// <summary>
    /// ViewModel for FAQ_Page
    /// </summary>
    /// <seealso cref="Base.VMBase" />
    public class FAQVM : VMBase
    {
        /// <summary>
        /// The navigation element.
        /// </summary>
        private INavigation navigation;

        /// <summary>
        /// Initializes a new instance of the <see cref="FAQVM" /> class.
        /// </summary>
        /// <param name="navigation">The navigation element.</param>
        public FAQVM(INavigation navigation)
        {
            this.navigation = navigation;
        }

        /// <summary>
        /// Gets a value indicating whether the is back button visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is back button visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsBackButtonVisible
        {
            get
            {
                return !(Device.Idiom == TargetIdiom.Tablet);
            }
        }

        /// <summary>
        /// Gets the request.
        /// </summary>
        /// <value>The request.</value>
        public string FAQWebPageSource
        {
            get
            {
                IBaseUrl baseUrl = DependencyService.Get<IBaseUrl>();

                // The FAQ address comes from the platform implementation of IBaseUrl; Get returns
                // null if none is registered, and this line then throws.
                return baseUrl.GetFaq();
            }
        }
    }
}
