using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    /// <summary>
    /// ListView that hands each tap to a bound command, with the ItemTappedEventArgs as parameter.
    /// </summary>
    public class CustomListView : ListView
    {
        public static readonly BindableProperty ItemTappedCommandProperty = BindableProperty.Create(nameof(ItemTappedCommand), typeof(ICommand), typeof(CustomListView), null);

        public CustomListView()
        {
            ItemTapped += OnItemTapped;
        }

        public ICommand ItemTappedCommand
        {
            get => (ICommand)GetValue(ItemTappedCommandProperty);
            set => SetValue(ItemTappedCommandProperty, value);
        }

        /// <summary>
        /// The selection is cleared again, so the same row can be tapped twice in a row.
        /// </summary>
        private void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (ItemTappedCommand != null && ItemTappedCommand.CanExecute(e))
            {
                ItemTappedCommand.Execute(e);
            }
            SelectedItem = null;
        }
    }
}
