/*
 * Base for content views that get notified when their parent pseudo page is added or removed.
 */
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    public abstract class LayoutContainerBase : ContentView
    {
        public abstract void ParentPseudoPageAdded();

        public abstract void ParentPseudoPageRemoved();
    }
}
