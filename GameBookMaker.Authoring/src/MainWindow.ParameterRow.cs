/*
 * Builds in code one editable row for a parameter item: a bordered two-row grid whose top row
 * holds column labels and whose bottom row holds input controls bound two-way to the row's data
 * context. The setup-mode choices and the delete command come from the DataContext of the
 * enclosing Window, found by walking up the logical tree. The delete button passes the row's own
 * item as its command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace GameBookMaker.Authoring.Views;

public partial class MainWindow : Window
{
    private partial class CodeTemplates
    {
        public static object BuildParameterRow(IServiceProvider services)
        {
            var border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFDED7CA),
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(4d),
                Padding = new Thickness(8d),
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };

            // There are ten column widths but only nine headers, so the last Auto column holds the
            // delete button with no label; row 0 is labels and row 1 is inputs.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("100,140,72,72,72,104,80,76,72,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 8d,
                RowSpacing = 6d
            };
            border.Child = grid;

            string[] headers = { "ID", "表示名", "初期値", "最小", "最大", "決定方法", "式", "死亡判定", "閾値" };
            // Each header's array index is its column, so this order must match the column numbers
            // passed to AddCell below.
            for (int column = 0; column < headers.Length; column++)
            {
                var header = new TextBlock
                {
                    Text = headers[column],
                    Foreground = MutedBrush
                };
                Grid.SetColumn(header, column);
                grid.Children.Add(header);
            }

            // Paths resolve against the row's DataContext, the parameter item, and TwoWay writes
            // edits back to it.
            Binding TwoWay(string path) => new Binding(path) { Mode = BindingMode.TwoWay };

            // The source becomes the nearest Window ancestor in the logical tree, so the path must
            // be prefixed with "DataContext." to reach the window's data rather than the Window
            // control.
            Binding FromWindow(string path) => new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical }
            };

            // Puts the control in row 1 at the given column and returns it with its own type, so
            // the caller can bind type-specific properties.
            T AddCell<T>(T control, int column) where T : Control
            {
                grid.Children.Add(control);
                Grid.SetRow(control, 1);
                Grid.SetColumn(control, column);
                return control;
            }

            var idBox = AddCell(new TextBox(), 0);
            idBox.Bind(TextBox.TextProperty, TwoWay("Id"));

            var displayNameBox = AddCell(new TextBox(), 1);
            displayNameBox.Bind(TextBox.TextProperty, TwoWay("DisplayName"));

            var defaultValueBox = AddCell(new NumericUpDown(), 2);
            defaultValueBox.Bind(NumericUpDown.ValueProperty, TwoWay("DefaultValue"));
            defaultValueBox.Width = 72d;

            var minBox = AddCell(new NumericUpDown(), 3);
            minBox.Bind(NumericUpDown.ValueProperty, TwoWay("Min"));
            minBox.Width = 72d;

            var maxBox = AddCell(new NumericUpDown(), 4);
            maxBox.Bind(NumericUpDown.ValueProperty, TwoWay("Max"));
            maxBox.Width = 72d;

            var setupModeBox = AddCell(new ComboBox(), 5);
            setupModeBox.Bind(ItemsControl.ItemsSourceProperty, FromWindow("ParameterSetupModeOptions"));
            // The chosen item is written to the parameter's SetupMode, while the list of choices
            // is shared from the window.
            setupModeBox.Bind(SelectingItemsControl.SelectedItemProperty, TwoWay("SetupMode"));

            var rollFormulaBox = AddCell(new TextBox(), 6);
            rollFormulaBox.Bind(TextBox.TextProperty, TwoWay("RollFormula"));

            var lifeCheckBox = AddCell(new CheckBox(), 7);
            lifeCheckBox.Bind(ToggleButton.IsCheckedProperty, TwoWay("IsLifeParameter"));
            lifeCheckBox.HorizontalAlignment = HorizontalAlignment.Center;

            var deathThresholdBox = AddCell(new NumericUpDown(), 8);
            deathThresholdBox.Bind(NumericUpDown.ValueProperty, TwoWay("DeathBelowOrEqual"));
            deathThresholdBox.Width = 72d;

            var deleteButton = AddCell(new Button(), 9);
            deleteButton.Classes.Add("parameterDeleteButton");
            deleteButton.Content = "X";
            ToolTip.SetTip(deleteButton, "削除");
            deleteButton.Bind(Button.CommandProperty, FromWindow("RemoveParameterCommand"));
            // An empty Binding yields the DataContext itself, so the command receives the
            // parameter item this row shows.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());

            return border;
        }
    }
}
