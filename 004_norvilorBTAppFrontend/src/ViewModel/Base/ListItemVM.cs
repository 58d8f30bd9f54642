/*
 * Base for list item view models, adding a tap command that only subclasses can set.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel.Base
{
    public abstract class ListItemVM : VMBase
    {
        #region Commands
        public ICommand ListItemTappedCommand { get; protected set; }
        #endregion
    }
}
