/*
 * Pairs tab buttons with tab pages by position, so the i-th TabButton in the first
 * TabButtonCollection child selects the i-th Tab child. Both lists are rebuilt from Children on
 * every access, and a single index, selectedTabIndex, drives both. Attaching to a parent, changing
 * the selection or hiding the selected button calls UpdateUI. UpdateUI shows only the selected
 * tab, colors the selected button black and the others gray, and raises TabChanged, which is
 * forwarded to TabChangedCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    public class TabControl : StackLayout
    {
        public static BindableProperty TabChangedCommandProperty = BindableProperty.Create("TabChangedCommand", typeof(ICommand), typeof(TabControl), null, BindingMode.OneWay);

        public ICommand TabChangedCommand { get => (ICommand)GetValue(TabChangedCommandProperty); set => SetValue(TabChangedCommandProperty, value); }
        public event EventHandler<TabChangedEventArgs> TabChanged;

        /// <summary>
        /// First throws InvalidOperationException when there is no TabButtonCollection child; only
        /// children whose exact type is TabButton count, in layout order.
        /// </summary>
        private List<TabButton> TabButtons => ((TabButtonCollection)Children.First(c => c.GetType() == typeof(TabButtonCollection))).Children.Where(c => c.GetType() == typeof(TabButton)).Select(c => (TabButton)c).ToList();
        private List<Tab> Tabs => Children.Where(c => c.GetType() == typeof(Tab)).Select(c => (Tab)c).ToList();

        /// <summary>
        /// Starts at 0, so the first button is selected on first display; -1 means no button is
        /// selected.
        /// </summary>
        private int selectedTabIndex;

        private Color UnselectedColor = Color.Gray;
        private Color TabControlBackgroundColor = Color.White;

        public TabControl()
        {
            BackgroundColor = TabControlBackgroundColor;
            TabChanged += TabControl_TabChanged;
        }

        private void TabControl_TabChanged(object sender, TabChangedEventArgs e)
        {
            // The event args themselves are passed as the command parameter to both CanExecute and
            // Execute.
            if (TabChangedCommand != null && TabChangedCommand.CanExecute(e))
                TabChangedCommand.Execute(e);
        }

        private int SelectedTabIndex
        {
            get
            {
                return selectedTabIndex;
            }

            set
            {
                selectedTabIndex = value;
                // Before any Tab exists, the index is only stored and nothing is redrawn.
                if (Tabs.Count > 0)
                    UpdateUI();
            }
        }

        private void UpdateUI()
        {
            foreach (var tab in Tabs)
                tab.IsVisible = false;

            if (SelectedTab != null && SelectedTabButton.IsVisible)
            {
                SelectedTab.IsVisible = true;
                // Raised on every redraw whose selected button is shown, including the first one
                // from OnParentSet, so the command also runs on initial display.
                TabChanged?.Invoke(this, new TabChangedEventArgs(SelectedTab));
            }

            foreach (var tabButton in TabButtons)
                tabButton.TextColor = UnselectedColor;

            // If the selected button is hidden, or none is selected, selection moves to the first
            // visible button; that assignment re-enters UpdateUI through SelectedTabIndex.
            if (SelectedTabButton?.IsVisible != true)
            {
                int i = 0;
                for (; i < TabButtons.Count; i++)
                {
                    if (TabButtons[i].IsVisible)
                    {
                        SelectedTabButton = TabButtons[i];
                        break;
                    }
                }

                // When the loop finds no visible button, i equals the count and the selection is
                // cleared, so SelectedTabButton and SelectedTab then return null.
                if (i == TabButtons.Count)
                    selectedTabIndex = -1;
            }

            if (SelectedTabButton != null)
                SelectedTabButton.TextColor = Color.Black;
        }

        /// <summary>
        /// Null while no button is selected, as when every button is hidden.
        /// </summary>
        public TabButton SelectedTabButton
        {
            get => selectedTabIndex < 0 ? null : TabButtons[selectedTabIndex];
            set
            {
                // Assigning a button that is not in the list, including null, throws; assigning
                // the current button changes nothing, so there is no redraw and no TabChanged.
                int newIndex = TabButtons.FindIndex(t => t == value);
                if (newIndex == -1)
                    throw new Exception("Error while selecting TabButton");
                if (newIndex != selectedTabIndex)
                    SelectedTabIndex = newIndex;
            }
        }

        /// <summary>
        /// The index is checked against the button count rather than the tab count; OnParentSet
        /// throws unless the two counts are equal when the control is attached.
        /// </summary>
        public Tab SelectedTab => selectedTabIndex < 0 || selectedTabIndex >= TabButtons.Count ? null : Tabs[selectedTabIndex];

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (TabButtons.Count != Tabs.Count)
                throw new Exception("Number of TabButtons does not match number of Tabs");
            UpdateUI();
        }

        /// <summary>
        /// Called by a button that has just been hidden, and redraws only if that button was
        /// selected. Example: with buttons A, B and C and B selected, hiding B moves the selection
        /// to A.
        /// </summary>
        public void InvalidateUI(TabButton hiddenButton)
        {
            if (SelectedTabButton == hiddenButton)
                UpdateUI();
        }
    }

    /// <summary>
    /// Carries the tab that has just become visible to TabChanged handlers and to
    /// TabChangedCommand.
    /// </summary>
    public class TabChangedEventArgs : EventArgs
    {
        public Tab SelectedTab;

        public TabChangedEventArgs(Tab tab)
        {
            SelectedTab = tab;
        }
    }
}
