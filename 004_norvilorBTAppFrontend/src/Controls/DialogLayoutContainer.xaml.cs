/*
 * Wraps a given ContentView in a dialog layout. Create calls a private constructor that loads the
 * XAML before placing the view in contentLayout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DialogLayoutContainer : LayoutContainerBase
    {
        public DialogLayoutContainer()
        {
        }

        public static DialogLayoutContainer Create(ContentView view)
        {
            return new DialogLayoutContainer(view);
        }

        /// <summary>
        /// Adding or removing the parent pseudo page needs no handling here.
        /// </summary>
        public override void ParentPseudoPageAdded()
        {
        }

        public override void ParentPseudoPageRemoved()
        {
        }

        private DialogLayoutContainer(ContentView view)
        {
            InitializeComponent();
            contentLayout.Content = view;
        }
    }
}
