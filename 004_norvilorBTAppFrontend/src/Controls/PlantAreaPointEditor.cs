using System.Collections.Generic;
using System.Linq;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    /// <summary>
    /// Picks plant, area and point from the locations already used in the user's area; the last
    /// entry of each list opens CreateNew for a new name.
    /// </summary>
    public class PlantAreaPointEditor : ContentView
    {
        public static readonly BindableProperty PlantProperty = BindableProperty.Create(nameof(Plant), typeof(string), typeof(PlantAreaPointEditor), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((PlantAreaPointEditor)b).RefreshPickers());

        public static readonly BindableProperty AreaProperty = BindableProperty.Create(nameof(Area), typeof(string), typeof(PlantAreaPointEditor), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((PlantAreaPointEditor)b).RefreshPickers());

        public static readonly BindableProperty PointProperty = BindableProperty.Create(nameof(Point), typeof(string), typeof(PlantAreaPointEditor), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((PlantAreaPointEditor)b).RefreshPickers());

        private readonly Picker plantPicker = new Picker();
        private readonly Picker areaPicker = new Picker();
        private readonly Picker pointPicker = new Picker();

        /// <summary>
        /// The CreateNew dialog this editor opened; messages of other dialogs are not for it.
        /// </summary>
        private CreateNew createNewDialog;

        private bool isRefreshing;

        public PlantAreaPointEditor()
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            AddRow(grid, 0, "EditControl_Plant", plantPicker, EditorOptions.Plant);
            AddRow(grid, 1, "EditControl_Area", areaPicker, EditorOptions.Area);
            AddRow(grid, 2, "EditControl_Point", pointPicker, EditorOptions.Point);
            Content = grid;

            MessagingCenter.Subscribe<CreateNew, NewPAP>(this, "CreateNew", OnCreateNew);
            RefreshPickers();
        }

        public string Plant
        {
            get => (string)GetValue(PlantProperty);
            set => SetValue(PlantProperty, value);
        }

        public string Area
        {
            get => (string)GetValue(AreaProperty);
            set => SetValue(AreaProperty, value);
        }

        public string Point
        {
            get => (string)GetValue(PointProperty);
            set => SetValue(PointProperty, value);
        }

        private static string CreateNewText => ResourceLoader.Instance["Editor_CreateNew"];

        private void AddRow(Grid grid, int row, string captionKey, Picker picker, EditorOptions option)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(new Label { Text = ResourceLoader.Instance[captionKey], VerticalTextAlignment = TextAlignment.Center }, 0, row);
            grid.Children.Add(picker, 1, row);
            picker.SelectedIndexChanged += (sender, e) => OnPickerSelected(picker, option);
        }

        /// <summary>
        /// Areas are offered for the chosen plant and points for the chosen plant and area; the
        /// current value stays in its list even when no lubricator uses it yet.
        /// </summary>
        private void RefreshPickers()
        {
            if (isRefreshing)
            {
                return;
            }
            isRefreshing = true;
            try
            {
                var access = LubricatorAccess.Shared;
                var customerArea = UserDataAccess.GetUser.UserModel?.AreaId;
                SetItems(plantPicker, access?.GetPlants(customerArea), Plant);
                SetItems(areaPicker, access?.GetAreas(customerArea, Plant), Area);
                SetItems(pointPicker, access?.GetPoints(customerArea, Plant, Area), Point);
            }
            finally
            {
                isRefreshing = false;
            }
        }

        private static void SetItems(Picker picker, IEnumerable<string> values, string current)
        {
            var items = (values ?? Enumerable.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
            if (!string.IsNullOrWhiteSpace(current) && !items.Contains(current))
            {
                items.Add(current);
            }
            items.Add(CreateNewText);

            // A picker is only touched where something differs, so choosing an entry does not
            // replace the list of the picker that is reporting the choice.
            if (!(picker.ItemsSource is List<string> shown && shown.SequenceEqual(items)))
            {
                picker.ItemsSource = items;
            }
            var index = string.IsNullOrWhiteSpace(current) ? -1 : items.IndexOf(current);
            if (picker.SelectedIndex != index)
            {
                picker.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Handled once the picker has settled, because the handling may replace the picker's own
        /// list.
        /// </summary>
        private void OnPickerSelected(Picker picker, EditorOptions option)
        {
            if (isRefreshing || picker.SelectedIndex < 0)
            {
                return;
            }

            var selected = (string)picker.ItemsSource[picker.SelectedIndex];
            var isCreateNew = picker.SelectedIndex == picker.ItemsSource.Count - 1;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (isCreateNew)
                {
                    // The "create new" entry is not a value: the picker goes back to the current
                    // one and CreateNew asks for the name.
                    RefreshPickers();
                    createNewDialog = new CreateNew(option);
                    DialogHandler.PresentDialog(createNewDialog, Navigation);
                }
                else
                {
                    SetLocationValue(option, selected);
                }
            });
        }

        private void OnCreateNew(CreateNew sender, NewPAP newPAP)
        {
            if (sender != createNewDialog)
            {
                return;
            }
            createNewDialog = null;
            SetLocationValue(newPAP.PAPOption, newPAP.NewValue?.Trim());
        }

        private void SetLocationValue(EditorOptions option, string value)
        {
            switch (option)
            {
                case EditorOptions.Plant:
                    Plant = value;
                    break;
                case EditorOptions.Area:
                    Area = value;
                    break;
                case EditorOptions.Point:
                    Point = value;
                    break;
            }
        }
    }
}
