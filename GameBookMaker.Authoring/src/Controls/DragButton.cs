using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GameBookMaker.Authoring.ViewModels;

namespace GameBookMaker.Authoring.Views;

/// <summary>A button that can also be dragged onto another one, when IsDraggable is set.</summary>
public class DragButton : Button
{
    public static readonly StyledProperty<bool> IsDraggableProperty =
        AvaloniaProperty.Register<DragButton, bool>(nameof(IsDraggable));

    public static readonly StyledProperty<PageContentPart> ContentPartProperty =
        AvaloniaProperty.Register<DragButton, PageContentPart>(nameof(ContentPart));

    public static readonly RoutedEvent<DragButtonEventArgs> DragStartedEvent =
        RoutedEvent.Register<DragButton, DragButtonEventArgs>(nameof(DragStarted), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<DragButtonEventArgs> DragCompletedEvent =
        RoutedEvent.Register<DragButton, DragButtonEventArgs>(nameof(DragCompleted), RoutingStrategies.Bubble);

    private Point? _pressedAt;
    private bool _dragging;

    protected override Type StyleKeyOverride => typeof(Button);

    public bool IsDraggable { get => GetValue(IsDraggableProperty); set => SetValue(IsDraggableProperty, value); }

    /// <summary>Which part of a page content this button shows.</summary>
    public PageContentPart ContentPart { get => GetValue(ContentPartProperty); set => SetValue(ContentPartProperty, value); }

    public event EventHandler<DragButtonEventArgs>? DragStarted { add => AddHandler(DragStartedEvent, value); remove => RemoveHandler(DragStartedEvent, value); }

    public event EventHandler<DragButtonEventArgs>? DragCompleted { add => AddHandler(DragCompletedEvent, value); remove => RemoveHandler(DragCompletedEvent, value); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        _pressedAt = IsDraggable ? e.GetPosition(this) : null;
        base.OnPointerPressed(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressedAt is { } start && !_dragging && Point.Distance(start, e.GetPosition(this)) > 6)
        {
            _dragging = true;
            RaiseEvent(new DragButtonEventArgs(DragStartedEvent, this, null));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_dragging)
        {
            var root = this.GetVisualRoot() as Visual;
            var hit = root is null ? null : (root as IInputElement)?.InputHitTest(e.GetPosition(root)) as Visual;
            var target = hit as DragButton ?? hit?.FindAncestorOfType<DragButton>();
            RaiseEvent(new DragButtonEventArgs(DragCompletedEvent, this, target));
            e.Handled = true;
        }

        _dragging = false;
        _pressedAt = null;
        base.OnPointerReleased(e);
    }
}

public sealed class DragButtonEventArgs(RoutedEvent routedEvent, DragButton source, DragButton? target) : RoutedEventArgs(routedEvent, source)
{
    /// <summary>The button the drag ended on, if any.</summary>
    public DragButton? Target { get; } = target;
}
