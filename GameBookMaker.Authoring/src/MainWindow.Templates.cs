/*
 * Builds the main window's item templates in code rather than markup. The text templates show one
 * named property of each item in a TextBlock. The choice-effect row binds its target, kind and
 * value two-way to the effect item it displays. Its option lists and remove command come from the
 * window's DataContext, which is found by walking up to the ancestor Window. That lets each row
 * use lists shared by the whole window while still editing only its own item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace GameBookMaker.Authoring.Views;

/// <summary>
/// MainWindow で使う項目テンプレート。
/// </summary>
public partial class MainWindow
{
    /// <summary>DisplayName を表示する項目テンプレート。</summary>
    internal static readonly IDataTemplate DisplayNameTemplate = CreateTextTemplate("DisplayName");

    /// <summary>選択肢効果 1 行分 (対象 / 種類 / 値 / 削除) のテンプレート。</summary>
    internal static readonly IDataTemplate ChoiceEffectTemplate =
        new FuncDataTemplate<object>((_, _) => CreateChoiceEffectRow());

    /// <summary>
    /// Each call returns a fresh template, so every item gets its own TextBlock bound to the given
    /// path on that item.
    /// </summary>
    private static IDataTemplate CreateTextTemplate(string path) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        });

    // ウィンドウの DataContext (MainWindowViewModel) を参照するバインディング。
    private static Binding WindowBinding(string path) =>
        new Binding($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical }
        };

    private static Control CreateChoiceEffectRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,100,*,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 4)
        };

        // 対象パラメータ
        var target = new ComboBox();
        grid.Children.Add(target);
        // The row's DataContext is the effect item, so window-level lists are reached through the
        // ancestor Window.
        target.Bind(ItemsControl.ItemsSourceProperty, WindowBinding("Parameters"));
        target.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Target", BindingMode.TwoWay));
        // The selected value is the parameter's Id, so Target stores an Id rather than the
        // parameter object.
        target.SelectedValueBinding = new Binding("Id");
        target.ItemTemplate = CreateTextTemplate("DisplayName");

        // 効果の種類
        var kind = new ComboBox();
        grid.Children.Add(kind);
        Grid.SetColumn(kind, 1);
        kind.Bind(ItemsControl.ItemsSourceProperty, WindowBinding("EffectKindOptions"));
        // Kind uses SelectedItem, so it stores the chosen option itself.
        kind.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Kind", BindingMode.TwoWay));

        // 値
        var value = new TextBox();
        grid.Children.Add(value);
        Grid.SetColumn(value, 2);
        value.Bind(TextBox.TextProperty, new Binding("Value", BindingMode.TwoWay));
        value.Watermark = "-1";

        // 削除
        var remove = new Button();
        grid.Children.Add(remove);
        Grid.SetColumn(remove, 3);
        remove.Content = "削除";
        remove.Bind(Button.CommandProperty, WindowBinding("RemoveChoiceEffectCommand"));
        // An empty Binding passes the row's own effect item, telling the command which entry to
        // remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());

        return grid;
    }
}
