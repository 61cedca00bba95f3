/*
 * Drives the page editor through the main window's view model. It covers search across open books,
 * creating and opening books, closing with unsaved changes, the page content context menu, edit
 * sessions with undo, parameters, images and sounds. File and confirmation dialogs are replaced by
 * setting the PickFiles, PickSaveFile and Confirm delegates to fixed answers. WithPages builds the
 * sample book with one page per label, each holding a single Message dialogue, and opens it as the
 * active document.
 */
using Avalonia.Headless.XUnit;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Samples;
using GameBookMaker.Core.Serialization;

namespace GameBookMaker.Tests;

public sealed class PageEditorTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("gbm-page-");

    public void Dispose() => _folder.Delete(true);

    private string FilePath(string name) => Path.Combine(_folder.FullName, name);

    private static MainWindowViewModel WithPages(params string[] labels)
    {
        var project = SampleProjectFactory.Create();
        foreach (var label in labels)
        {
            project.Pages.Add(new Page { Label = label, Contents = { new PageContent { Type = PageContentType.Dialogue, Command = "Message", Dialogue = $"{label} の台詞" } } });
        }

        return new MainWindowViewModel(project);
    }

    [Fact]
    public void Search_lists_matching_fragments_of_all_open_books_and_selecting_one_opens_it()
    {
        var vm = WithPages("洋館", "書斎");
        var first = vm.ActiveDocument!;
        vm.OpenDocument(new BookDocument(new GameBookProject { Pages = { new Page { Label = "庭", Dialogue = "洋館の庭" } } }));

        vm.QueryText = "洋館";
        // The query matches the first book's page by its label and the second book's page by its
        // dialogue; the results come in open-book order.
        Assert.Equal(["洋館", "庭"], vm.SearchResults.Select(result => result.Label));
        vm.QueryText = "";
        // An empty query lists every page of every open book: two in the first book and one in the
        // second.
        Assert.Equal(3, vm.SearchResults.Count);

        // Picking a result from another book makes that book active again and selects the page and
        // its contents.
        vm.SelectFragment(vm.SearchResults[1]);
        Assert.Same(first, vm.ActiveDocument);
        Assert.Equal("書斎", vm.SelectedPage!.Label);
        Assert.Equal("書斎 の台詞", vm.SelectedPageContents.Single().DialogueText);
    }

    [Fact]
    public async Task New_book_fragments_from_files_save_open_and_close()
    {
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        var text = FilePath("scene.txt");
        // The blank middle line is skipped, so the page gets two dialogue contents.
        File.WriteAllLines(text, ["一行目", "", "二行目"]);
        var book = FilePath("book.json");
        // The picker ignores its arguments and always returns the text file.
        vm.PickFiles = (_, _) => Task.FromResult<IReadOnlyList<string>>([text]);
        vm.PickSaveFile = (_, _) => Task.FromResult<string?>(book);

        // NewProject opens a second document beside the sample book and makes it active.
        vm.NewProject();
        vm.NewFragmentCommand.Execute(null);
        vm.AddFileCommand.Execute(null);
        Assert.Equal(2, vm.OpenDocuments.Count);
        Assert.Equal(["一行目", "二行目"], vm.SelectedPage!.Contents.Select(content => content.Dialogue));
        Assert.True(vm.ActiveDocument!.IsDirty);
        // The window title ends with * while the book has unsaved changes.
        Assert.EndsWith("*", vm.WindowTitle);

        await vm.SaveBookAsync();
        Assert.False(vm.ActiveDocument.IsDirty);
        Assert.Equal(2, ProjectJsonSerializer.Load(book).Pages.Count);

        // Managing books with the saved file opens it as a third document and makes it active.
        vm.PickFiles = (_, _) => Task.FromResult<IReadOnlyList<string>>([book]);
        vm.ManageBooksCommand.Execute(null);
        Assert.Equal(3, vm.OpenDocuments.Count);
        Assert.Equal(book, vm.ActiveDocument.FilePath);
    }

    [Fact]
    public async Task Closing_a_changed_book_asks_and_cancel_or_a_cancelled_save_keeps_it()
    {
        var vm = WithPages("a");
        // There is one answer per close attempt: cancel, then save and close, then Secondary,
        // which closes without saving.
        var answers = new Queue<ConfirmResult>([ConfirmResult.Cancelled, ConfirmResult.Confirmed, ConfirmResult.Secondary]);
        vm.Confirm = question =>
        {
            question.Result = answers.Dequeue();
            return Task.CompletedTask;
        };
        // Every save dialog is cancelled.
        vm.PickSaveFile = (_, _) => Task.FromResult<string?>(null);
        // Adding a parameter marks the book as changed, so closing asks first.
        vm.NewParameterCommand.Execute(null);

        await vm.CloseActiveDocumentAsync();
        Assert.Single(vm.OpenDocuments);
        // "Save and close", then the save dialog cancelled: the book stays open with its changes.
        await vm.CloseActiveDocumentAsync();
        Assert.True(Assert.Single(vm.OpenDocuments).IsDirty);
        await vm.CloseActiveDocumentAsync();
        Assert.Empty(vm.OpenDocuments);
        Assert.Null(vm.ActiveDocument);
    }

    [Fact]
    public void Context_menu_commands_move_insert_delete_and_show_media()
    {
        var vm = WithPages("p");
        vm.ActiveDocument!.Medias.Add(new MediaResource { Id = "m1" });
        vm.SelectedPage!.Contents[0].MediaId = "m1";
        vm.SelectedPageContentIndex = 0;

        // Each insert goes after the selected content and selects the new one, which leaves index
        // 2 on Motion.
        vm.PageContentInsertChoiceCommand.Execute(null);
        vm.PageContentInsertMotionCommand.Execute(null);
        Assert.Equal(["Message", "{", "Motion"], vm.SelectedPage.Contents.Select(content => content.Command));
        Assert.Equal(2, vm.SelectedPageContentIndex);

        // Up swaps the selected Motion with the content above it. Delete then removes the selected
        // content, which is still Motion.
        vm.PageContentUpCommand.Execute(null);
        Assert.Equal(["Message", "Motion", "{"], vm.SelectedPage.Contents.Select(content => content.Command));
        vm.PageContentDeleteCommand.Execute(null);
        Assert.Equal(["Message", "{"], vm.SelectedPage.Contents.Select(content => content.Command));

        // MoveContent takes the from-index, then the to-index. Here it brings "{" to the top and
        // pushes the Message down to index 1.
        vm.MoveContent(1, 0);
        Assert.Equal("{", vm.SelectedPageContents[0].CommandText);
        vm.SelectedPageContentIndex = 1;
        // The Message content refers to media m1, so the property panel shows that media resource.
        vm.ShowMediaPropertyCommand.Execute(null);
        Assert.Equal("m1", ((MediaResource)vm.PropertyTarget!).Id);
    }

    [Fact]
    public void Edit_session_records_one_change_that_undo_takes_back()
    {
        var vm = WithPages("p");
        var document = vm.ActiveDocument!;

        // Both edits in the first session become one change. The second, empty session adds none,
        // so the count stays at 1.
        vm.NotifyEditSessionStarted();
        vm.SelectedPage!.Label = "changed";
        vm.SelectedPage.Contents[0].Dialogue = "new";
        vm.CommitEditSession();
        vm.NotifyEditSessionStarted();
        vm.CommitEditSession();

        Assert.Equal(1, document.ChangeCount);
        Assert.True(document.IsDirty);
        // Undo restores the label and the dialogue together, and Redo reapplies both.
        vm.Undo.Execute(null);
        Assert.Equal("p", vm.SelectedPage!.Label);
        vm.Redo.Execute(null);
        Assert.Equal("new", vm.SelectedPage!.Contents[0].Dialogue);
    }

    [Fact]
    public void Parameters_are_added_selected_and_deleted()
    {
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());

        // The sample has 11 parameters, so the new one is named param12 and selected for the
        // property panel.
        vm.NewParameterCommand.Execute(null);
        var added = vm.SelectedParameter!;
        Assert.Equal("param12", added.Id);
        Assert.Same(added, vm.PropertyTarget);
        Assert.Equal(12, vm.ParameterItems.Count());

        // The first parameter is hp, and removing it leaves 11.
        vm.RemoveParameterCommand.Execute(vm.ActiveDocument!.Parameters[0]);
        Assert.DoesNotContain(vm.ActiveDocument.Parameters, parameter => parameter.Id == "hp");
        Assert.Equal(11, vm.ActiveDocument.Parameters.Count);
    }

    [AvaloniaFact]
    public async Task Images_are_added_with_thumbnails_sorted_laid_out_and_removed()
    {
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        // The images are 40×12, 20×20 and 10×50 pixels, listed out of name order.
        string[] images = [TestFiles.Png(FilePath("c.png"), 40, 12), TestFiles.Png(FilePath("a.png"), 20, 20), TestFiles.Png(FilePath("b.png"), 10, 50)];
        // Images come back only when the picker is asked for multiple files.
        vm.PickFiles = (_, multiple) => Task.FromResult<IReadOnlyList<string>>(multiple ? images : []);

        await vm.AddMediasAsync();
        var medias = vm.ActiveDocument!.Medias;
        Assert.All(medias, media => Assert.NotNull(media.Thumb));
        Assert.Equal("40x12", medias[0].Label);
        // The expected values fit scaling 40×12 to a width of 100 (factor 2.5, so height 30), with
        // a top offset of (100 − 30) / 2 = 35.
        Assert.Equal((100d, 30d, 35d), (medias[0].DisplayWidth, medias[0].DisplayHeight, medias[0].PreviewTop));
        Assert.EndsWith("KB", vm.Memory);

        vm.SortFilenameCommand.Execute(null);
        Assert.Equal(["a.png", "b.png", "c.png"], medias.Select(media => media.ThumbText));
        // By resolution the pixel counts are 400, 480 and 500, giving a, c, b. By ratio, width
        // over height is 0.2, 1 and about 3.3, giving b, a, c.
        vm.SortResoCommand.Execute(null);
        Assert.Equal(["a.png", "c.png", "b.png"], medias.Select(media => media.ThumbText));
        vm.SortRatioCommand.Execute(null);
        Assert.Equal(["b.png", "a.png", "c.png"], medias.Select(media => media.ThumbText));

        // After the ratio sort the first view item is b, so removing it leaves a, then c.
        vm.RemoveMediaCommand.Execute(vm.MediaViewItems.First());
        Assert.Equal(["a.png", "c.png"], medias.Select(media => media.ThumbText));
    }

    [Fact]
    public async Task Sounds_are_added_by_kind_and_take_a_file()
    {
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        vm.PickFiles = (_, _) => Task.FromResult<IReadOnlyList<string>>(["/music/theme.ogg"]);

        // Each sound is added with its kind. The bgm entry label joins the kind, a number from 1
        // and the source path.
        vm.AddSound("bgm");
        vm.AddSound("sound");
        await vm.SetSoundFileAsync(vm.ActiveDocument!.Sounds[0]);

        Assert.Equal(["bgm", "sound"], vm.ActiveDocument.Sounds.Select(sound => sound.Kind));
        Assert.Equal("/music/theme.ogg", vm.ActiveDocument.Sounds[0].SourcePath);
        Assert.Equal(["bgm1: /music/theme.ogg"], vm.BgmEntries.Select(entry => entry.Label));
    }
}
