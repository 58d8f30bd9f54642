/*
 * Shows a glyph indicator next to the title label in a horizontal row, and turns a tap anywhere on
 * the view into Check. The glyph is redrawn from IsChecked on every change, whether it comes from
 * a tap or from the binding.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    /// <summary>
    /// A titled radio button. A tap checks it and then runs CheckedChangedCommand; the view model
    /// unchecks the other buttons of its group.
    /// </summary>
    public class RadioButton : ContentView
    {
        /// <summary>
        /// Each new title is copied straight into the label, which is not bound itself.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(RadioButton), string.Empty, propertyChanged: (b, o, n) => ((RadioButton)b).titleLabel.Text = (string)n);

        /// <summary>
        /// TwoWay, so the true set by a tap flows back to the view model, and a reset by the view
        /// model redraws the glyph through the callback.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioButton), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((RadioButton)b).UpdateIndicator());

        public static readonly BindableProperty CheckedChangedCommandProperty = BindableProperty.Create(nameof(CheckedChangedCommand), typeof(ICommand), typeof(RadioButton), null);

        private readonly Label indicator;
        private readonly Label titleLabel;

        public RadioButton()
        {
            indicator = new Label { FontSize = 20, VerticalTextAlignment = TextAlignment.Center };
            titleLabel = new Label { VerticalTextAlignment = TextAlignment.Center, TextColor = Color.Black };
            // The indicator keeps the default label color when NorvilorRed is missing or is not a
            // Color.
            if (Application.Current != null && Application.Current.Resources.TryGetValue("NorvilorRed", out object color) && color is Color)
            {
                indicator.TextColor = (Color)color;
            }
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5,
                Children = { indicator, titleLabel }
            };

            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => Check();
            GestureRecognizers.Add(tap);
            // Draws the first glyph, because the changed callback runs only when IsChecked moves
            // away from its default of false.
            UpdateIndicator();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public ICommand CheckedChangedCommand
        {
            get => (ICommand)GetValue(CheckedChangedCommandProperty);
            set => SetValue(CheckedChangedCommandProperty, value);
        }

        /// <summary>
        /// Tapping a checked button changes nothing.
        /// </summary>
        public void Check()
        {
            // A disabled button ignores taps, and a checked one never reruns the command; tapping
            // cannot uncheck.
            if (IsChecked || !IsEnabled)
            {
                return;
            }
            // Set before the command runs, so the command always receives true and already sees
            // this button checked.
            IsChecked = true;
            if (CheckedChangedCommand != null && CheckedChangedCommand.CanExecute(IsChecked))
            {
                CheckedChangedCommand.Execute(IsChecked);
            }
        }

        private void UpdateIndicator()
        {
            indicator.Text = IsChecked ? "\u25C9" : "\u25CB";
        }
    }
}
