/*
 * Code-behind for the main window. It ties the window to the view model set as its data context,
 * rebuilds the page, parameter, fragment and media lists, and handles clicks, pointer presses and
 * the F1 help key. A DataContext change stores the view model in _vm, wires it up through
 * ConnectViewModel, and watches the active document's pages and ActiveDocument changes. The lists
 * are refreshed by assigning newly projected item sources, not by change notifications from the
 * items. Preview tags come from the selected fragment, the selected page's contents and the active
 * document's media, and they are shown once SetPage_Click has run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GameBookMaker.Authoring.Views;

/// <summary>
/// メインウィンドウ View。
/// MainWindow.axaml のコードビハインド。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Null until a MainWindowViewModel is the data context; the handlers check it before use.
    /// </summary>
    private MainWindowViewModel? _vm;

    // ---------------------------------------------------------------
    // タグ補完ポップアップ管理フィールド
    // ---------------------------------------------------------------
    private Popup? _tagPopup;
    private ListBox? _tagPopupList;

    public MainWindow()
    {
        // BuildSceneEditor must follow InitializeComponent, because it uses the named controls
        // that the call loads.
        InitializeComponent();
        Opened += (_, _) => FragmentSearchBox.Focus();
        Closing += OnClosing;
        BuildSceneEditor();

        // DataContext の差し替えを購読し直す
        this.DataContextChanged += (_, _) => SetupVmSubscriptions();
    }

    // ---------------------------------------------------------------
    // VM との購読設定
    // ---------------------------------------------------------------

    private void SetupVmSubscriptions()
    {
        // Any other data context type leaves _vm null, and nothing is connected.
        _vm = DataContext as MainWindowViewModel;
        if (_vm != null) ConnectViewModel(_vm);

        // ページリスト再描画
        if (_vm?.ActiveDocument != null)
        {
            _vm.ActiveDocument.Pages.CollectionChanged += ActiveDocumentPages_CollectionChanged;
        }

        if (_vm != null)
        {
            // アクティブドキュメント変更時にページリストを更新
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainWindowViewModel.ActiveDocument))
                {
                    // ActiveDocument の Pages 変更監視を再登録
                    if (_vm.ActiveDocument != null)
                    {
                        // Removing the handler before adding it keeps it from being attached twice
                        // to the same collection.
                        _vm.ActiveDocument.Pages.CollectionChanged -= ActiveDocumentPages_CollectionChanged;
                        _vm.ActiveDocument.Pages.CollectionChanged += ActiveDocumentPages_CollectionChanged;
                    }
                    RebuildPageItems();
                    RebuildParameterItems();
                }
            };
        }
    }

    // ---------------------------------------------------------------
    // フラグメントリスト手動レンダリング
    // ---------------------------------------------------------------


    private IEnumerable<FragmentListItem> GetFragmentListItems()
    {
        if (_vm == null) return [];
        // The dictionary is keyed by BookId; ToDictionary throws if two open documents share one.
        var docMap = _vm.OpenDocuments.ToDictionary(d => d.BookId);
        return _vm.SearchResults.Select(f =>
        {
            // For example, a fragment labelled Intro from a dirty open book is listed as "Intro
            // *". A book missing from BookFileMap shows its BookId as the file name.
            var isDirty = docMap.TryGetValue(f.BookId, out var doc) && doc.IsDirty;
            var fileName = _vm.BookFileMap.TryGetValue(f.BookId, out var fn) ? fn : f.BookId;
            var label = isDirty ? $"{f.Label} *" : f.Label;
            return new FragmentListItem(f, label, fileName);
        }).ToList();
    }

    private void ActiveDocumentPages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RebuildPageItems();

    private void RebuildPageItems()
    {
        // The placeholder is visible exactly when no document is active.
        PlaceholderPages.IsVisible = _vm?.ActiveDocument == null;
    }



    // ---------------------------------------------------------------
    // メディアリスト手動レンダリング
    // ---------------------------------------------------------------

    private IEnumerable<object> GetMediaViewItems()
    {
        if (_vm?.ActiveDocument == null) return [];
        // The sequence is not materialised, so each enumeration creates new MediaViewItem objects.
        return _vm.ActiveDocument.Medias
            .Select(m => new MediaViewItem(m, _vm.ActiveDocument));
    }

    private void MediaFileButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not MediaViewItem item) return;
        item.IsExpanded = !item.IsExpanded;
        // Setting the source to null first makes the control drop its containers, so the
        // reassignment rebuilds them with the toggled item's state.
        MediaItems.ItemsSource = null;
        MediaItems.ItemsSource = GetMediaViewItems();
    }

    // ---------------------------------------------------------------
    // パラメータリスト手動レンダリング
    // ---------------------------------------------------------------

    private IEnumerable<ParameterListItem> GetParameterListItems()
    {
        // No view model, no active document or a null Parameters collection all give an empty
        // sequence.
        return _vm?.ActiveDocument?.Parameters
            ?.Select(p => new ParameterListItem(p)) ?? [];
    }

    private void RebuildParameterItems()
    {
        _vm?.RefreshOpenDocumentLabels();
        ParameterItems.ItemsSource = GetParameterListItems();
        FragmentItems.ItemsSource = GetFragmentListItems();
    }

    private void ParameterSelectButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ParameterListItem item) return;
        _vm?.SelectParameter(item.Model);
        // The rows are rebuilt from the current parameters after the selection changes.
        ParameterItems.ItemsSource = GetParameterListItems();
    }

    // ---------------------------------------------------------------
    // 項目テンプレート
    // ---------------------------------------------------------------

    internal static readonly FuncDataTemplate<object> LabelItemTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    });

    /// <summary>
    /// Builds one row per on-enter effect: a parameter picker, a kind picker, a value box and a
    /// remove button. The lists and the command come from the window's view model, and the
    /// selections come from the effect itself.
    /// </summary>
    private static readonly FuncDataTemplate<object> OnEnterEffectItemTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,110,*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 6),
        };

        var targetBox = new ComboBox();
        targetBox.Bind(ItemsControl.ItemsSourceProperty, CreateWindowContextBinding("Parameters"));
        targetBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Target") { Mode = BindingMode.TwoWay });
        // The combo's selected value is the chosen parameter's Id, written two-way into Target, so
        // the effect holds a parameter Id rather than the parameter object.
        targetBox.SelectedValueBinding = new Binding("Id");
        row.Children.Add(targetBox);

        var kindBox = new ComboBox();
        Grid.SetColumn(kindBox, 1);
        kindBox.Bind(ItemsControl.ItemsSourceProperty, CreateWindowContextBinding("EffectKindOptions"));
        kindBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Kind") { Mode = BindingMode.TwoWay });
        row.Children.Add(kindBox);

        var valueBox = new TextBox();
        Grid.SetColumn(valueBox, 2);
        valueBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        valueBox.Watermark = "-2 や 1";
        row.Children.Add(valueBox);

        var removeButton = new Button();
        Grid.SetColumn(removeButton, 3);
        removeButton.Content = "削除";
        removeButton.Bind(Button.CommandProperty, CreateWindowContextBinding("RemoveOnEnterEffectCommand"));
        // An empty Binding passes the row's own effect as the command parameter, which tells the
        // command which effect to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(removeButton);

        return row;
    });

    /// <summary>
    /// Template rows have the item as data context, so this walks the logical tree up to the
    /// Window. For example, "Parameters" becomes the path DataContext.Parameters on the window.
    /// </summary>
    private static Binding CreateWindowContextBinding(string member) =>
        new Binding($"DataContext.{member}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical },
        };

    #region コードビハインド v1.88

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Key == Key.F1)
        {
            // The help window opens on key-down either way; the stored result decides what the
            // key-up does.
            _suppressHelpF1 = GameBookEditorStartup.RequestHelp();
            ShowEditorHelpWindow();

            e.Handled = true;
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key != Key.F1)
        {
            return;
        }

        // After a key-down that set the flag, the key-up only clears it. Otherwise the key-up also
        // calls ShowEditorHelpWindow.
        if (_suppressHelpF1)
        {
            _suppressHelpF1 = false;
            e.Handled = true;
            return;
        }

        ShowEditorHelpWindow();
        e.Handled = true;
    }

    private void ShowEditorHelpWindow()
    {
        var window = GameBookEditorStartup.ShowHelpWindow(this, this, GameBookEditorStartup.CreateHelpWindowOptions());
        // The returned window is handed to the view model only when the data context is a
        // MainWindowViewModel.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.SetHelpWindow(window);
        }
    }


    /// <summary>
    /// Tags come in this order: the current fragment, then each page content in order, then each
    /// media item. For example, a fragment with BookId b1 and FragmentId 3 gives the tag "#b1:3".
    /// </summary>
    private List<PreviewTag> GetPreviewTags()
    {
        var tags = new List<PreviewTag>();

        if (_vm?.SelectedFragment is { } fragment)
        {
            tags.Add(new PreviewTag($"#{fragment.BookId}:{fragment.FragmentId}", "current fragment", "current"));
        }

        if (_vm?.SelectedPage is { } page)
        {
            foreach (var content in GetPageContents(page))
            {
                if (content.Type == PageContentType.Dialogue)
                {
                    if (!string.IsNullOrWhiteSpace(content.Dialogue))
                    {
                        tags.Add(new PreviewTag($"#dlg:{content.Dialogue}", "dialogue", "dialogue"));
                    }
                }
                else if (content.Type == PageContentType.Choice)
                {
                    if (!string.IsNullOrWhiteSpace(content.Caption))
                    {
                        tags.Add(new PreviewTag($"#btn:{content.Caption}", "choice", "choice"));
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(content.Dialogue))
                    {
                        tags.Add(new PreviewTag($"#dlg:{content.Dialogue}", "dialogue", "dialogue"));
                    }

                    if (!string.IsNullOrWhiteSpace(content.Caption))
                    {
                        tags.Add(new PreviewTag($"#btn:{content.Caption}", "choice", "choice"));
                    }
                }
            }
        }

        if (_vm?.ActiveDocument is { } document)
        {
            foreach (var media in document.Medias)
            {
                if (!string.IsNullOrWhiteSpace(media.Id))
                {
                    // Media without a Kind is described as "media"; media with a blank Id is
                    // skipped.
                    tags.Add(new PreviewTag($"#media:{media.Id}", media.Kind ?? "media", "media"));
                }
            }
        }

        return tags;
    }

    /// <summary>
    /// A page with Contents returns them as they are. Otherwise a single PageContent is built from
    /// the page's Dialogue and Caption, or none when both are blank.
    /// </summary>
    private static IReadOnlyList<PageContent> GetPageContents(Page page)
    {
        if (page.Contents.Count > 0)
        {
            return page.Contents;
        }

        if (string.IsNullOrWhiteSpace(page.Dialogue) && string.IsNullOrWhiteSpace(page.Caption))
        {
            return [];
        }

        var legacy = new PageContent();
        if (!string.IsNullOrWhiteSpace(page.Dialogue))
        {
            legacy.Type = PageContentType.Dialogue;
            legacy.Command = "Message";
            legacy.Dialogue = page.Dialogue;
        }

        if (!string.IsNullOrWhiteSpace(page.Caption))
        {
            // Dialogue and Caption together give a Normal content with an empty Command that
            // carries both texts. A Caption alone gives a Choice with Command "{", and a Dialogue
            // alone stays a Dialogue with Command "Message".
            if (legacy.Type == PageContentType.Dialogue)
            {
                legacy.Type = PageContentType.Normal;
                legacy.Command = string.Empty;
            }
            else
            {
                legacy.Type = PageContentType.Choice;
                legacy.Command = "{";
            }

            legacy.Caption = page.Caption;
        }

        return [legacy];
    }
    #endregion

    private void SetPage_Click(object? sender, RoutedEventArgs e)
    {
        // Once set, later selection changes refresh the preview as well.
        _setThisPageToViewer = true;
        UpdatePreview();
    }

    private void ParameterEditField_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // Together with the lost-focus handler below, this brackets the typing in a parameter
        // field as one edit session.
        _vm?.NotifyEditSessionStarted();
    }

    private void ParameterEditField_LostFocus(object? sender, RoutedEventArgs e)
    {
        _vm?.CommitEditSession();
    }

    private void PageContentButton_Click(object? sender, RoutedEventArgs e)
    {
        // A DragButton brings its own ContentPart, and selects its item's index when its data
        // context is a content item. Any other Button selects the Command part.
        if (sender is DragButton button && _vm != null)
        {
            if (button.DataContext is PageContentViewItem item)
            {
                _vm.SelectedPageContentIndex = item.Index;
            }

            _vm.SelectedPageContentPart = button.ContentPart;
            _vm.ShowPropertyPanel = true;
        }
        else if (sender is Button && _vm != null)
        {
            _vm.SelectedPageContentPart = PageContentPart.Command;
            _vm.ShowPropertyPanel = true;
        }
    }

    /// <summary>
    /// The fragment placeholder behaves exactly like the page placeholder.
    /// </summary>
    private void PlaceholderFragments_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        => PlaceholderPages_PointerPressed(sender, e);

    private void PlaceholderPages_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        RebuildParameterItems();
        SetFocusArea(FocusArea.Pages);

        // This returns when there is no view model or a content index of 0 or more is selected, so
        // an existing selection is kept. Only a negative index is normalised; for example, -3
        // becomes -1, with the Text part selected.
        if (_vm?.SelectedPageContentIndex is >= 0 or null)
        {
            return;
        }

        if (_vm != null)
        {
            _vm.SelectedPageContentIndex = -1;
            _vm.SelectedPageContentPart = PageContentPart.Text;
        }
    }

    private void PageContentItem_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Presses reach this through tunnel routing, so the focus area moves to Content even when
        // the pressed button handles the press.
        SetFocusArea(FocusArea.Content);
    }

    private void ParameterItems_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        SetFocusArea(FocusArea.Parameters);
    }
}
