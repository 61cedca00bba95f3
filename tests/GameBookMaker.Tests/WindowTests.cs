/*
 * Drives the real MainWindow over a MainWindowViewModel built from the sample project, inside the
 * headless platform. Tests raise routed events or key presses directly, then pump the dispatcher
 * and force render ticks so that bindings and layout settle before the assertions. File, folder
 * and save dialogs are swapped for view-model delegates that return fixed temp paths or null.
 * Reachable checks that a user could actually hit a control, and the story graph tests reuse it.
 * The binding sink is installed on the global Logger and removed again before asserting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Authoring.Views;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Samples;
using GameBookMaker.Core.Serialization;

namespace GameBookMaker.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void Window_opens_every_tab_on_the_sample_without_binding_errors()
    {
        // Logger.Sink is global, so it is set before the window exists to catch warnings raised by
        // Show as well.
        var sink = new BindingErrorSink();
        Logger.Sink = sink;
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
        // Tab content is only built when its tab is selected, so each of the four tabs is visited.
        // Queued jobs run, then a render tick, then the jobs that tick posted, so every binding
        // gets evaluated.
        for (var i = 0; i < 4; i++)
        {
            tabs.SelectedIndex = i;
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }

        // Removed before the asserts, so a failing assert cannot leave this sink collecting
        // messages from later tests.
        Logger.Sink = null;
        Assert.Equal(4, tabs.ItemCount);
        Assert.Equal(7, window.FindControl<ItemsControl>("SceneItems")!.ItemCount);
        // Distinct collapses repeated warnings so the failure message lists each one once.
        Assert.True(sink.Errors.Count == 0, string.Join("\n", sink.Errors.Distinct()));
        window.Close();
    }
}

public class PageEditorWindowTests
{
    private static (MainWindow Window, MainWindowViewModel Vm) Open()
    {
        // The two extra pages are what later tests rely on: "first" holds one dialogue "hello" for
        // the preview and Ctrl+U/D checks, and "second" with caption "go" is the only match for
        // the query "sec".
        var project = SampleProjectFactory.Create();
        project.Pages.Add(new Page { Label = "first", Contents = { new PageContent { Type = PageContentType.Dialogue, Dialogue = "hello" } } });
        project.Pages.Add(new Page { Label = "second", Caption = "go" });
        var vm = new MainWindowViewModel(project);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    /// <summary>
    /// Raises Click without any pointer input, so it fires even on a covered or scrolled-away
    /// button; whether a user could reach it is checked separately by Reachable.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Scrolls the control into view as a user would, then asks the window what a click at its centre hits.</summary>
    internal static bool Reachable(Window window, Control control)
    {
        control.BringIntoView();
        window.UpdateLayout();
        // A scroll viewer inside another keeps the request: each outer one is asked for the control's place in the inner one.
        foreach (var viewer in control.GetVisualAncestors().OfType<ScrollViewer>().SkipLast(1))
        {
            viewer.BringIntoView(new Rect(control.TranslatePoint(default, viewer)!.Value, control.Bounds.Size));
            window.UpdateLayout();
        }

        // Three rounds of layout, render tick and jobs let offset changes from the scrolling above
        // take effect before the hit test.
        for (var i = 0; i < 3; i++)
        {
            window.UpdateLayout();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }

        // For an 80×20 button the probe is (40, 10), translated into window coordinates.
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // The hit counts if it is the control itself or one of its descendants; anything else on
        // top, or nothing at all, makes the control unreachable.
        return window.InputHitTest(centre) is Visual hit && (hit == control || hit.GetVisualAncestors().Contains(control));
    }

    [AvaloniaFact]
    public void Every_page_editor_control_is_reachable_in_the_default_window_and_ctrl_u_d_move_the_content()
    {
        var (window, vm) = Open();
        var png = TestFiles.Png(Path.Combine(Path.GetTempPath(), $"gbm-reach-{Guid.NewGuid():N}.png"), 40, 30);
        // The picker returns the 40×30 temp PNG without showing a dialog.
        vm.PickFiles = (_, _) => Task.FromResult<IReadOnlyList<string>>([png]);
        vm.SelectedPageContentIndex = 0;
        vm.PageContentInsertMsgCommand.Execute(null);
        // Opening both expanders puts their contents in the visual tree, so the lookups below can
        // find them.
        window.FindControl<Expander>("SoundExpander")!.IsExpanded = true;
        window.FindControl<Expander>("PreviewExpander")!.IsExpanded = true;
        window.UpdateLayout();
        List<Control> All(Func<Control, bool> match) => window.GetVisualDescendants().OfType<Control>().Where(match).ToList();
        Control First(Func<Control, bool> match) => All(match).First();
        // First throws when no button has that exact text, so a renamed label fails with an
        // exception rather than an assert message.
        Button Named(string content) => (Button)First(control => control is Button button && button.Content as string == content);

        Assert.True(Reachable(window, Named("+image")));
        // The click comes before the lookup below, which includes media controls such as ファイル名 and
        // このメディアを削除.
        Click(Named("+image"));
        window.UpdateLayout();
        var controls = new[] { "新規PJ", "新規作成", "エディタを閉じる", "保存PJ", "ファイル管理", "Add", "Del", "+se", "+bgm", "ファイル名", "サイズ", "画面比", "配置", "このメディアを削除", "+" }
            .Select(Named).Cast<Control>().Concat(
            [
                First(control => control is Button { Tag: FragmentListItem }),
                First(control => control is DragButton && control.FindAncestorOfType<ItemsRepeater>()?.Name == "PageItems"),
                First(control => control is TextBox && control.IsEffectivelyVisible && control.FindAncestorOfType<ReflectableStackPanel>() != null),
                First(control => control is Button { Tag: ParameterListItem }),
                window.FindControl<TextBox>("PreviewStateTag")!,
            ]);
        // The failure message names each unreachable control by its content or its name.
        Assert.Empty(controls.Where(control => !Reachable(window, control)).Select(control => (control as ContentControl)?.Content ?? control.Name));

        window.KeyPressQwerty(PhysicalKey.U, RawInputModifiers.Control);
        // Ctrl+U must leave the selected, empty new content at index 0.
        Assert.Equal((0, PageContentType.Dialogue, ""), (vm.SelectedPageContentIndex, vm.SelectedPage!.Contents[0].Type, vm.SelectedPage.Contents[0].Dialogue));
        // A context menu is opened and closed between the two shortcuts, so Ctrl+D is checked
        // after a menu has had focus.
        var menu = First(control => control.ContextMenu != null).ContextMenu!;
        menu.Open();
        menu.Close();
        window.KeyPressQwerty(PhysicalKey.D, RawInputModifiers.Control);
        // Ctrl+D moves the selection to index 1 and puts "hello" back at index 0.
        Assert.Equal((1, "hello"), (vm.SelectedPageContentIndex, vm.SelectedPage.Contents[0].Dialogue));
        File.Delete(png);
    }

    [AvaloniaFact]
    public void Clicking_a_fragment_selects_its_page_and_the_list_follows_the_search()
    {
        var (window, vm) = Open();
        var list = window.FindControl<ItemsRepeater>("FragmentItems")!;

        vm.QueryText = "sec";
        window.UpdateLayout();
        // Single fails unless the query leaves exactly one fragment button in the list.
        var button = list.GetVisualDescendants().OfType<Button>().Single(candidate => candidate.Tag is FragmentListItem);
        Click(button);

        Assert.Equal("second", vm.SelectedPage!.Label);
        // The clicked button must still be attached to this window, and the centre panel's Tag
        // must still hold the view model.
        Assert.Same(window, TopLevel.GetTopLevel(button));
        Assert.Same(vm, window.FindControl<StackPanel>("CenterPanel")!.Tag);
    }

    [AvaloniaFact]
    public void F1_opens_one_help_window_per_press()
    {
        var (window, vm) = Open();

        // Each press is paired with a release.
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        window.KeyReleaseQwerty(PhysicalKey.F1, RawInputModifiers.None);
        var help = vm.HelpWindow!;
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        window.KeyReleaseQwerty(PhysicalKey.F1, RawInputModifiers.None);

        // The second F1 reuses the existing help window instead of opening another, so only one
        // owned window exists.
        Assert.Same(help, vm.HelpWindow);
        Assert.Single(window.OwnedWindows);
        Assert.Contains("F1", ((TextBlock)((ScrollViewer)help.Content!).Content!).Text);
        help.Close();
    }

    [AvaloniaFact]
    public void Preview_shows_the_tags_of_the_current_page_once_set_and_follows_the_selection()
    {
        var (window, vm) = Open();
        var preview = window.FindControl<TextBox>("PreviewStateTag")!;
        var plus = window.GetVisualDescendants().OfType<Button>().First(button => button.Content as string == "+");

        Click(plus);
        // Before any selection the "+" button shows the first page's dialogue tag.
        Assert.Equal("#dlg:hello", preview.Text);
        vm.SelectFragment(vm.SearchResults[1]);
        // After choosing the second search result, the preview shows the book and page id tag
        // followed by the button caption "go".
        Assert.Equal($"#{vm.ActiveDocument!.BookId}:{vm.SelectedPage!.Id} #btn:go", preview.Text);
    }

    [AvaloniaFact]
    public void Sound_buttons_add_an_se_and_a_bgm()
    {
        var (window, vm) = Open();
        // Logical descendants are searched here.
        var buttons = window.GetLogicalDescendants().OfType<Button>().ToList();

        Click(buttons.First(button => button.Content as string == "+se"));
        Click(buttons.First(button => button.Content as string == "+bgm"));

        // The order asserted is the order of the clicks.
        Assert.Equal(["sound", "bgm"], vm.ActiveDocument!.Sounds.Select(sound => sound.Kind));
    }

    [AvaloniaFact]
    public void Property_panel_shows_the_selected_items_groups_and_edits_the_model()
    {
        var (window, vm) = Open();
        var panel = window.FindControl<ReflectableStackPanel>("IntegratedPropertyPanel")!;
        ReflectablePropertyGroup Group(string name) => panel.Children.OfType<ReflectablePropertyGroup>().Single(group => group.GroupName == name);

        vm.SelectParameter(vm.ActiveDocument!.Parameters[0]);
        Assert.True(Group("Param").IsVisible);
        Assert.False(Group("PageContent").IsVisible);
        // The edit is bracketed by starting and committing an edit session. The text "15" reaches
        // the model as the integer 15 and marks the document dirty.
        vm.NotifyEditSessionStarted();
        Group("Param").Properties.Single(property => property.Title == "初期値").Value = "15";
        vm.CommitEditSession();
        Assert.Equal(15, vm.ActiveDocument.Parameters[0].DefaultValue);
        Assert.True(vm.ActiveDocument.IsDirty);

        // Selecting page content hides the Param group; setting 種類 to the text "Choice" changes
        // the content's enum type.
        vm.SelectedPageContentIndex = 0;
        Assert.False(Group("Param").IsVisible);
        var dialogue = Group("PageContent").Properties.Single(property => property.Title == "台詞");
        Assert.Equal("hello", dialogue.Value);
        Group("Basic").Properties.Single(property => property.Title == "種類").Value = "Choice";
        Assert.Equal(PageContentType.Choice, vm.SelectedPage!.Contents[0].Type);
    }

    [AvaloniaFact]
    public void Closing_with_unsaved_changes_asks_then_saves_and_closes()
    {
        var (window, vm) = Open();
        var path = Path.Combine(Path.GetTempPath(), $"gbm-close-{Guid.NewGuid():N}.json");
        string? answer = null;
        // The picker returns whatever answer holds when it is called; null stands for a cancelled
        // save dialog.
        vm.PickSaveFile = (_, _) => Task.FromResult(answer);
        vm.NewParameterCommand.Execute(null);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        // Close first shows a single ConfirmDialog owned by the window, and the window must not
        // have closed yet.
        void CloseAndSave()
        {
            window.Close();
            Dispatcher.UIThread.RunJobs();
            var dialog = Assert.IsType<GameBookMaker.Authoring.Views.Dialogs.ConfirmDialog>(Assert.Single(window.OwnedWindows));
            Assert.False(closed);
            Click(dialog.GetVisualDescendants().OfType<Button>().Single(button => button.Content as string == "保存して閉じる"));
            Dispatcher.UIThread.RunJobs();
        }

        // A save dialog cancelled after "保存して閉じる" keeps the window and the changed book.
        CloseAndSave();
        Assert.False(closed);
        answer = path;
        // With a real path the save goes through, the window closes, and the file on disk holds
        // the parameter added above.
        CloseAndSave();

        Assert.True(closed);
        Assert.False(vm.HasUnsavedChanges);
        Assert.Equal(12, ProjectJsonSerializer.Load(path).Parameters.Count);
        File.Delete(path);
    }
}

public class StoryGraphWindowTests
{
    [AvaloniaFact]
    public void Scene_rows_select_a_scene_for_the_editor_and_a_graph_node_starts_playback()
    {
        var sink = new BindingErrorSink();
        Logger.Sink = sink;
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 2;
        window.UpdateLayout();
        var editor = window.FindControl<StackPanel>("SceneEditorPanel")!;

        var row = editor.GetVisualDescendants().OfType<Border>().First(border => (border.DataContext as Scene)?.CardId == 3);
        // A double tap on the row for card 3 makes it the scene being edited, and its editor then
        // shows two label boxes.
        row.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        window.UpdateLayout();
        Assert.Equal(3, vm.SelectedScene!.CardId);
        Assert.Equal(2, editor.GetVisualDescendants().OfType<TextBox>().Count(box => box.Watermark as string == "ラベル"));

        // A non-zero width shows the graph was laid out, so its node text blocks exist.
        Assert.True(window.FindControl<ItemsControl>("SceneItems")!.Bounds.Width > 0);
        var node = window.FindControl<ItemsControl>("SceneItems")!.GetVisualDescendants().OfType<TextBlock>()
            .First(text => text.Text == "書斎の判定");
        // Source is set to the text block so that handlers looking at the source see the node
        // itself; the tap followed by a double tap starts playback at card 4.
        node.RaiseEvent(new TappedEventArgs(InputElement.TappedEvent, null!) { Source = node });
        node.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!) { Source = node });
        Logger.Sink = null;

        Assert.Equal(4, vm.PlaybackScene!.CardId);
        Assert.True(sink.Errors.Count == 0, string.Join("\n", sink.Errors.Distinct()));
    }

    [AvaloniaFact]
    public void A_refresh_keeps_the_edited_scene_and_the_targets_chosen_in_its_editor()
    {
        var folder = Directory.CreateTempSubdirectory("gbm-targets-");
        // PickFolder hands the export a fresh temp folder.
        var vm = new MainWindowViewModel(SampleProjectFactory.Create()) { PickFolder = _ => Task.FromResult<string?>(folder.FullName) };
        var window = new MainWindow { DataContext = vm };
        window.Show();
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 2;
        window.UpdateLayout();
        window.GetVisualDescendants().OfType<ListBox>().Single(list => list.ItemsSource == vm.FilteredPaletteRefs).SelectedIndex = 0;
        var editor = window.FindControl<StackPanel>("SceneEditorPanel")!;
        editor.GetVisualDescendants().OfType<Border>().First(border => (border.DataContext as Scene)?.CardId == 3)
            .RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        window.UpdateLayout();
        var target = editor.GetVisualDescendants().OfType<ComboBox>().First(box => box.ItemsSource == vm.SceneTargetOptions);
        // The target chosen in the editor's combo box becomes card 7.
        target.SelectedItem = vm.Scenes.Single(scene => scene.CardId == 7);

        vm.ValidateCommand.Execute(null);
        // Validation and a change that adds scene 8 both rebuild the lists; the export afterwards
        // writes BookModel.json into the folder.
        vm.Change(() => vm.Scenes.Add(new Scene { CardId = 8, AuthorTitle = "new" }));
        window.UpdateLayout();
        vm.ExportJsonCommand.Execute(null);

        Assert.Equal(3, vm.SelectedScene!.CardId);
        var written = ProjectJsonSerializer.Load(Path.Combine(folder.FullName, "BookModel.json"));
        // Choices store scene ids, so this map turns them into card numbers; scene 3's choices
        // must point to cards 7 and 6.
        var card = written.Scenes.ToDictionary(scene => scene.Id, scene => scene.CardId);
        Assert.Equal([7, 6], written.Scenes.Single(scene => scene.CardId == 3).Choices.Select(choice => card[choice.Next!]));
        folder.Delete(true);
    }

    [AvaloniaFact]
    public void Story_folder_and_graph_controls_are_reachable_and_tabs_switch_away_from_an_edited_scene()
    {
        var vm = new MainWindowViewModel(SampleProjectFactory.Create()) { StoryFolder = Path.GetTempPath() };
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.SelectedScene = vm.Scenes.Single(scene => scene.CardId == 3);
        // The effect is added through Change so the edited scene has an OnEnter entry to check
        // after the tab switch.
        vm.Change(() => vm.SelectedScene.OnEnter.Add(new Effect { Target = "hp", Value = "1" }));
        var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
        List<Control> Unreachable(Func<Control, bool> match) => window.GetVisualDescendants().OfType<Control>()
            .Where(control => control.IsEffectivelyVisible && match(control)).ToList().Where(control => !PageEditorWindowTests.Reachable(window, control)).ToList();

        tabs.SelectedIndex = 1;
        window.UpdateLayout();
        Assert.Empty(Unreachable(control => control is Button { Content: "読み込み" or "書き込み" or "他のサブフォルダから読み込み…" }));
        tabs.SelectedIndex = 2;
        window.UpdateLayout();
        Assert.Empty(Unreachable(control => control is Button { Content: "New Scene" or "New" or "X" } or Border { DataContext: GraphNode }));

        // Leaving the tab detaches the scene editor's boxes: the program goes on and the choices keep their targets.
        var targets = string.Join(",", vm.SelectedScene.Choices.Select(choice => choice.Next));
        // Tab 3 is selected while scene 3 is still being edited.
        tabs.SelectedIndex = 3;
        window.UpdateLayout();
        Assert.Equal((targets, "hp"), (string.Join(",", vm.SelectedScene.Choices.Select(choice => choice.Next)), vm.SelectedScene.OnEnter[0].Target));
    }
}
