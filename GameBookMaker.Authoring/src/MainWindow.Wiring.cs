/*
 * Joins the window to its view model: the file and folder questions through the StorageProvider, the
 * confirm dialog, the page editor's handlers, the story graph's layers and the scene editor that the
 * window's code templates build.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Core.Models;

namespace GameBookMaker.Authoring.Views;

public partial class MainWindow
{
    /// <summary>
    /// Set on F1 key-down from the help request's result; while true, the matching key-up is
    /// swallowed instead of opening help a second time.
    /// </summary>
    private bool _suppressHelpF1;
    /// <summary>
    /// False until SetPage_Click runs; until then UpdatePreview leaves the preview tag text as it
    /// is.
    /// </summary>
    private bool _setThisPageToViewer;
    /// <summary>
    /// Index of the page content item a drag started on; null when the drag began elsewhere, and
    /// reset after every completed drag.
    /// </summary>
    private int? _dragFrom;

    private void ConnectViewModel(MainWindowViewModel vm)
    {
        // Using ??= keeps any picker the view model already has. The fallback yields the first
        // chosen folder's local path, or null when the dialog is cancelled or the folder has no
        // local path.
        vm.PickFolder ??= async title =>
            (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title })).FirstOrDefault()?.TryGetLocalPath();
        // OfType<string> drops files without a local path, so the list can be shorter than the
        // selection, and it is empty on cancel.
        vm.PickFiles ??= async (title, multiple) =>
            (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = multiple }))
            .Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        vm.PickSaveFile ??= async (title, name) =>
            (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = title, SuggestedFileName = name }))?.TryGetLocalPath();
        vm.Confirm ??= question => new Dialogs.ConfirmDialog(question).ShowDialog(this);
        CenterPanel.Tag = vm;
        vm.SearchResults.CollectionChanged += (_, _) => RebuildParameterItems();
        // Only a change of selected page, selected fragment or active document refreshes the
        // preview; other property changes are ignored here.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainWindowViewModel.SelectedPage) or nameof(MainWindowViewModel.SelectedFragment) or nameof(MainWindowViewModel.ActiveDocument))
            {
                UpdatePreview();
            }
        };
        RebuildPageItems();
        RebuildParameterItems();
    }

    private void UpdatePreview()
    {
        if (_setThisPageToViewer)
        {
            PreviewStateTag.Text = string.Join(" ", GetPreviewTags().Select(tag => tag.Tag));
        }
    }

    private void SetFocusArea(FocusArea area)
    {
        if (_vm != null) _vm.FocusArea = area;
        ParameterFocusBorder.BorderThickness = new Thickness(area == FocusArea.Parameters ? 1 : 0);
    }

    private void FragmentButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: FragmentListItem item }) _vm?.SelectFragment(item.Fragment);
    }

    private void HandleDragStarted(object? sender, DragButtonEventArgs e) =>
        _dragFrom = (e.Source as Control)?.DataContext is PageContentViewItem item ? item.Index : null;

    private void HandleDragCompleted(object? sender, DragButtonEventArgs e)
    {
        // A move needs both ends to be page content items. For example, dragging from Index 2 onto
        // an item with Index 5 calls MoveContent(2, 5), while a drop anywhere else only clears
        // _dragFrom.
        if (_dragFrom is { } from && e.Target?.DataContext is PageContentViewItem target) _vm?.MoveContent(from, target.Index);
        _dragFrom = null;
    }

    private void NewButton_Click(object? sender, RoutedEventArgs e) => _vm?.NewProject();

    private async void CloseEditorButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm != null) await _vm.CloseActiveDocumentAsync();
    }

    private void Sound_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { CommandParameter: string kind }) _vm?.AddSound(kind);
    }

    private async void SoundFileAdd_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: SoundResource sound } && _vm != null) await _vm.SetSoundFileAsync(sound);
    }

    private async void Media_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm != null) await _vm.AddMediasAsync();
    }

    private void SceneItem_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-tapping a row built by BuildSceneRow makes that scene the one the scene editor
        // sections bind to.
        if (sender is Control { DataContext: Scene scene } && _vm != null) _vm.SelectedScene = scene;
    }

    /// <summary>The story graph's layers and the scene editor, from the window's code templates.</summary>
    private void BuildSceneEditor()
    {
        // Tunnel routing lets these handlers see the press before child buttons do, so the focus
        // area changes even when a child consumes the click.
        PageItems.AddHandler(PointerPressedEvent, PageContentItem_PointerPressed, RoutingStrategies.Tunnel);
        PageContentItems.AddHandler(PointerPressedEvent, PageContentItem_PointerPressed, RoutingStrategies.Tunnel);
        ParameterItems.AddHandler(PointerPressedEvent, ParameterItems_PointerPressed, RoutingStrategies.Tunnel);

        // Lets the code templates find this window through IRootObjectProvider.
        var services = new WindowServices(this);
        // These helpers wrap a builder as a data template or a panel template. Each use calls the
        // builder again with the same services and casts the result to Control or Panel.
        IDataTemplate Template(Func<IServiceProvider, object> build) => new FuncDataTemplate<object>((_, _) => (Control)build(services));
        ITemplate<Panel?> Panel(Func<IServiceProvider, object> build) => new FuncTemplate<Panel?>(() => (Panel)build(services));

        SceneItems.ItemsPanel = Panel(CodeTemplates.BuildScenePanel);
        // Each node's container is placed at the node's X and Y. For example, a node at (600, 400)
        // raises the canvas MinWidth to at least 880 and MinHeight to at least 580.
        SceneItems.ContainerPrepared += (_, e) =>
        {
            if (SceneItems.ItemFromContainer(e.Container) is GraphNode node)
            {
                Canvas.SetLeft(e.Container, node.X);
                Canvas.SetTop(e.Container, node.Y);
                // The canvas holds every card, so that the graph's scroll viewer reaches them.
                SceneCanvas.MinWidth = Math.Max(SceneCanvas.MinWidth, node.X + 280);
                SceneCanvas.MinHeight = Math.Max(SceneCanvas.MinHeight, node.Y + 180);
            }
        };
        // A single tap anywhere inside a card whose data context is a GraphNode selects that
        // node's scene.
        SceneItems.Tapped += (_, e) =>
        {
            if ((e.Source as Control)?.DataContext is GraphNode node && _vm != null) _vm.SelectedScene = node.Scene;
        };
        // This must run before the arrow layer is inserted below; otherwise First would find that
        // new ItemsControl. First throws if SceneCanvas has no other ItemsControl.
        var edgeLabels = SceneCanvas.Children.OfType<ItemsControl>().First(control => control != SceneItems);
        edgeLabels.ItemsPanel = Panel(CodeTemplates.BuildEdgePanel);
        edgeLabels.ContainerPrepared += (_, e) =>
        {
            if (edgeLabels.ItemFromContainer(e.Container) is GraphEdge edge)
            {
                Canvas.SetLeft(e.Container, edge.Middle.X);
                // Each label's top-left corner sits at the edge's midpoint, raised by 10 pixels so
                // that it sits above the line.
                Canvas.SetTop(e.Container, edge.Middle.Y - 10);
            }
        };
        // Inserting at index 0 puts the arrow layer first among the canvas children, so the cards
        // and labels added later are drawn over it.
        SceneCanvas.Children.Insert(0, new ItemsControl
        {
            ItemsPanel = Panel(CodeTemplates.BuildEdgePanel),
            ItemTemplate = Template(CodeTemplates.BuildEdgeArrow),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Edges")
        });

        SceneCanvas.SizeChanged += (_, e) =>
        {
            // The layers fill the canvas, so that the cards and lines they place are drawn and dropped on.
            foreach (var layer in SceneCanvas.Children.OfType<ItemsControl>())
            {
                // This runs on every resize, and it also covers the arrow layer inserted above.
                layer.Width = e.NewSize.Width;
                layer.Height = e.NewSize.Height;
            }
        };

        // Each section adds a bold heading and a horizontally scrolling list bound to itemsPath on
        // the panel's data context. When a command name is given, it also adds a button bound to
        // that command.
        void Section(string title, string itemsPath, IDataTemplate template, string? addCommand = null)
        {
            SceneEditorPanel.Children.Add(new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(0, 6, 0, 0) });
            SceneEditorPanel.Children.Add(new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 16, 0),
                Content = new ItemsControl { ItemTemplate = template, [!ItemsControl.ItemsSourceProperty] = new Binding(itemsPath) },
            });
            if (addCommand != null)
            {
                SceneEditorPanel.Children.Add(new Button { Content = "追加", [!Button.CommandProperty] = new Binding(addCommand) });
            }
        }

        // The call order sets the order of the sections in the panel. The lists bound through
        // SelectedScene show no items while no scene is selected.
        Section("Scenes (double-tap to edit)", "Scenes", Template(CodeTemplates.BuildSceneRow));
        SceneEditorPanel.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("SelectedScene.AuthorTitle") { StringFormat = "Editing: {0}" } });
        Section("Choices", "SelectedScene.Choices", Template(CodeTemplates.BuildChoiceEditor), "AddChoiceCommand");
        Section("On enter", "SelectedScene.OnEnter", OnEnterEffectItemTemplate, "AddOnEnterEffectCommand");
        Section("Media", "SelectedScene.MediaAttachments", (IDataTemplate)Resources["PlayMediaTemplate"]!, "AddMediaAttachmentCommand");
        Section("Parameters", "Parameters", Template(CodeTemplates.BuildParameterRow), "NewParameterCommand");
    }

    /// <summary>Hands the code templates the window as their root object.</summary>
    private sealed class WindowServices(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        /// <summary>
        /// Both root properties give the same window, so a template gets it whichever one it reads.
        /// </summary>
        public object RootObject => window;

        public object IntermediateRootObject => window;

        /// <summary>
        /// Only IRootObjectProvider is answered, with this object itself; any other service type
        /// yields null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private partial class CodeTemplates
    {
        /// <summary>A parameter's name in the choice's correction list.</summary>
        public static object BuildParameterName(IServiceProvider services) => DisplayNameTemplate.Build(null)!;

        /// <summary>A scene in the choice's target list: its card number and title.</summary>
        public static object BuildSceneTarget(IServiceProvider services) => new TextBlock
        {
            [!TextBlock.TextProperty] = new MultiBinding { StringFormat = "{0}. {1}", Bindings = { new Binding("CardId"), new Binding("AuthorTitle") } }
        };

        /// <summary>One effect of the choice.</summary>
        public static object BuildChoiceEffect(IServiceProvider services) => ChoiceEffectTemplate.Build(null)!;
    }
}
