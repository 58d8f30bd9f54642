using System.Linq;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Keeps an entry to whole numbers: digits, with a leading minus for temperatures. Any other
    /// input is undone.
    /// </summary>
    public class NumericEntryBehavior : Behavior<Entry>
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
            var text = e.NewTextValue;
            if (!string.IsNullOrEmpty(text) && !(text.TrimStart('-').All(char.IsDigit) && text.LastIndexOf('-') <= 0))
            {
                ((Entry)sender).Text = e.OldTextValue;
            }
        }
    }
}
