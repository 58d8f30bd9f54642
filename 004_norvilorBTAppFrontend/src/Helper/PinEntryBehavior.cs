using System.Linq;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Keeps a PIN entry to digits; the length is limited by the entry's MaxLength.
    /// </summary>
    public class PinEntryBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnTextChanged;
            base.OnDetachingFrom(entry);
        }

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.NewTextValue) && !e.NewTextValue.All(char.IsDigit))
            {
                ((Entry)sender).Text = e.OldTextValue;
            }
        }
    }
}
