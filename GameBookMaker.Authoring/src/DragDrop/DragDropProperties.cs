using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace GameBookMaker.Authoring.DragDrop;

/// <summary>Makes an element a drag source: pressing and moving it drags its Data.</summary>
public static class DragSource
{
    public const string Format = "GameBookMaker.DragData";

    public static readonly AttachedProperty<object?> DataProperty =
        AvaloniaProperty.RegisterAttached<Control, object?>("Data", typeof(DragSource));

    static DragSource()
    {
        DataProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            control.PointerMoved -= OnPointerMoved;
            control.PointerMoved += OnPointerMoved;
        });
    }

    public static object? GetData(Control control) => control.GetValue(DataProperty);

    public static void SetData(Control control, object? value) => control.SetValue(DataProperty, value);

    private static async void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Control control || GetData(control) is not { } data || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;
        var payload = new DataObject();
        payload.Set(Format, data);
        await Avalonia.Input.DragDrop.DoDragDrop(e, payload, DragDropEffects.Copy);
    }
}

/// <summary>Makes an element a drop target: a drop calls the method CommandName of DropTarget with the dragged data
/// and the drop point. An element without a CommandName uses that of the first element inside it that has one.</summary>
public static class GameCanvasDrop
{
    public static readonly AttachedProperty<object?> DropTargetProperty =
        AvaloniaProperty.RegisterAttached<Control, object?>("DropTarget", typeof(GameCanvasDrop));

    public static readonly AttachedProperty<string?> CommandNameProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("CommandName", typeof(GameCanvasDrop));

    static GameCanvasDrop()
    {
        DropTargetProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            Avalonia.Input.DragDrop.SetAllowDrop(control, true);
            control.RemoveHandler(Avalonia.Input.DragDrop.DropEvent, OnDrop);
            control.AddHandler(Avalonia.Input.DragDrop.DropEvent, OnDrop);
        });
    }

    public static object? GetDropTarget(Control control) => control.GetValue(DropTargetProperty);

    public static void SetDropTarget(Control control, object? value) => control.SetValue(DropTargetProperty, value);

    public static string? GetCommandName(Control control) => control.GetValue(CommandNameProperty);

    public static void SetCommandName(Control control, string? value) => control.SetValue(CommandNameProperty, value);

    private static void OnDrop(object? sender, DragEventArgs e)
    {
        if (e.Handled || sender is not Control control || GetDropTarget(control) is not { } target || e.Data.Get(DragSource.Format) is not { } data) return;
        var name = GetCommandName(control) ??
                   control.GetVisualDescendants().OfType<Control>().Select(GetCommandName).FirstOrDefault(found => found is not null);
        var method = name is null ? null : target.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
        if (method is null) return;
        method.Invoke(target, [data, e.GetPosition(control)]);
        e.Handled = true;
    }
}
