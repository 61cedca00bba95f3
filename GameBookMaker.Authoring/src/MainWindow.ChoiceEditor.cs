/*
 * Builds in code the editor control for one choice: a bordered stack of inputs bound two-way to
 * the choice's Label, RequiresDice, BaseDifficulty, CorrectionParameterId, CorrectionDivisor and
 * Next, plus a list of its Effects. Shared lists and commands come from the enclosing Window's
 * DataContext through FromWindow. The buttons pass the choice itself as the command parameter.
 * Item templates reuse BuildParameterName, BuildSceneTarget and BuildChoiceEffect, each given the
 * same services.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using GameBookMaker.Authoring.ViewModels;

namespace GameBookMaker.Authoring.Views;

public partial class MainWindow : Window
{
    private partial class CodeTemplates
    {
        /// <summary>
        /// Each call returns a new control tree, so every choice gets its own editor; services is
        /// only forwarded to the nested template builders.
        /// </summary>
        public static object BuildChoiceEditor(IServiceProvider services)
        {
            var root = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFDED7CA),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 6)
            };

            var panel = new StackPanel { Spacing = 6 };
            root.Child = panel;

            panel.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding("Label", BindingMode.TwoWay),
                Watermark = "ラベル"
            });

            // The check box and its label take the remaining width, and the difficulty spinner
            // sits in a fixed 132-pixel column that matches its own Width.
            var diceGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,132"),
                ColumnSpacing = 8
            };
            panel.Children.Add(diceGrid);

            var diceRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            diceGrid.Children.Add(diceRow);

            diceRow.Children.Add(new CheckBox
            {
                Content = "サイコロ判定",
                [!ToggleButton.IsCheckedProperty] = new Binding("RequiresDice", BindingMode.TwoWay)
            });
            diceRow.Children.Add(new TextBlock
            {
                Text = "目標値",
                VerticalAlignment = VerticalAlignment.Center
            });

            // The spinner clamps values to 2 through 12, and the binding writes the clamped value
            // back to BaseDifficulty.
            diceGrid.Children.Add(new NumericUpDown
            {
                [Grid.ColumnProperty] = 1,
                [!NumericUpDown.ValueProperty] = new Binding("BaseDifficulty", BindingMode.TwoWay),
                Minimum = 2,
                Maximum = 12,
                Width = 132
            });

            var correctionGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,*,132"),
                ColumnSpacing = 8
            };
            panel.Children.Add(correctionGrid);

            correctionGrid.Children.Add(new TextBlock
            {
                Text = "補正能力値",
                VerticalAlignment = VerticalAlignment.Center
            });
            // SelectedValueBinding on Id means the choice stores only the chosen parameter's Id
            // rather than the parameter object. If CorrectionParameterId matches no Id in the
            // list, nothing shows as selected.
            correctionGrid.Children.Add(new ComboBox
            {
                [Grid.ColumnProperty] = 1,
                [!ItemsControl.ItemsSourceProperty] = FromWindow("DataContext.Parameters"),
                [!SelectingItemsControl.SelectedValueProperty] = new Binding("CorrectionParameterId", BindingMode.TwoWay),
                SelectedValueBinding = new Binding("Id"),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildParameterName(services))
            });
            // A minimum of 1 keeps the divisor from being set to zero through this control.
            correctionGrid.Children.Add(new NumericUpDown
            {
                [Grid.ColumnProperty] = 2,
                [!NumericUpDown.ValueProperty] = new Binding("CorrectionDivisor", BindingMode.TwoWay),
                Minimum = 1,
                Maximum = 20
            });

            // This combo box and the text box below both bind Next two-way. Picking a target fills
            // in the text box, and typing an Id that is among the options selects it here.
            panel.Children.Add(new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = FromWindow("DataContext.SceneTargetOptions"),
                [!SelectingItemsControl.SelectedValueProperty] = new Binding("Next", BindingMode.TwoWay),
                SelectedValueBinding = new Binding("Id"),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildSceneTarget(services))
            });

            panel.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding("Next", BindingMode.TwoWay),
                Watermark = "遷移先 SceneIdを直接入力"
            });

            panel.Children.Add(new TextBlock
            {
                Text = "選択後の能力値変化",
                FontWeight = FontWeight.SemiBold
            });

            // Each effect item becomes the DataContext of the control that BuildChoiceEffect
            // returns for it.
            panel.Children.Add(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Effects"),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildChoiceEffect(services))
            });

            // The empty Binding passes the current DataContext, which is the choice, so the
            // window-level command knows which choice to act on.
            panel.Children.Add(new Button
            {
                Content = "能力値変化を追加",
                [!Button.CommandProperty] = FromWindow("DataContext.AddChoiceEffectCommand"),
                [!Button.CommandParameterProperty] = new Binding()
            });

            panel.Children.Add(new Button
            {
                Content = "この選択肢を削除",
                [!Button.CommandProperty] = FromWindow("DataContext.RemoveChoiceCommand"),
                [!Button.CommandParameterProperty] = new Binding()
            });

            return root;
        }

        /// <summary>
        /// Walks up the logical tree to the nearest Window, so the path resolves against the
        /// window's view model instead of the choice. Until the control is attached under a window,
        /// the binding has no source.
        /// </summary>
        private static Binding FromWindow(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                    Tree = TreeType.Logical
                }
            };
        }
    }
}
