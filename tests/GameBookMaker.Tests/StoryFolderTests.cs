/*
 * Checks the story folder workflow of the main window's view model. It covers writing and loading
 * story.json under a subfolder of a chosen folder, importing another subfolder's book into the
 * current one, the unsaved-changes prompt before a test run, and the views and counts derived from
 * the book. Each test gets a fresh sample book and a temporary folder. PickFolder answers with
 * that folder unless a test replaces it.
 */
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Samples;
using GameBookMaker.Core.Serialization;

namespace GameBookMaker.Tests;

public sealed class StoryFolderTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("gbm-story-");
    private readonly MainWindowViewModel _vm = new(SampleProjectFactory.Create());

    public StoryFolderTests() => _vm.PickFolder = _ => Task.FromResult<string?>(_folder.FullName);

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public void Write_then_load_story_json_in_the_subfolder()
    {
        // Picking sets StoryFolder from the dialog's answer; with no subfolder chosen, the book is
        // written to sub0.
        _vm.PickStoryFolderCommand.Execute(null);
        Assert.Equal(_folder.FullName, _vm.StoryFolder);

        _vm.WriteBookCommand.Execute(null);
        var path = Path.Combine(_folder.FullName, "sub0", "story.json");
        Assert.Equal(7, ProjectJsonSerializer.Load(path).Scenes.Count);

        // Removing a scene and then loading brings back all 7 scenes from the file.
        _vm.Change(() => _vm.Scenes.RemoveAt(6));
        _vm.LoadBookCommand.Execute(null);
        Assert.Equal(7, _vm.Scenes.Count);
        Assert.Equal($"読み込みました: {path}", _vm.ActiveHint);

        _vm.StorySubfolder = "sub1";
        _vm.LoadBookCommand.Execute(null);
        Assert.StartsWith("story.json がありません", _vm.ActiveHint);
        Assert.Contains("sub1", _vm.StoryInfoText);
    }

    [Fact]
    public void Import_from_another_subfolder_appends_scenes_and_writes_source_media_here()
    {
        var other = Directory.CreateDirectory(Path.Combine(_folder.FullName, "sub2")).FullName;
        File.WriteAllText(Path.Combine(other, "source_map.png"), "image");
        // The imported book shares hp with the sample and adds luck, and its one scene is card 1.
        var imported = new GameBookProject { Parameters = { new GameParameter { Id = "hp" }, new GameParameter { Id = "luck" } } };
        imported.Scenes.Add(new Scene { CardId = 1, AuthorTitle = "別館", MediaAttachments = { new MediaAttachment { SourcePath = "source_map.png" } } });
        ProjectJsonSerializer.Save(imported, Path.Combine(other, "story.json"));
        _vm.StoryFolder = _folder.FullName;
        _vm.PickFolder = _ => Task.FromResult<string?>(other);

        // The scene is appended as card 8. luck raises the parameter count to 12, while the shared
        // hp is not added again. The image is copied into sub0, the current subfolder.
        _vm.OpenImportBookDialogCommand.Execute(null);

        var scene = _vm.Scenes.Last();
        Assert.Equal((8, "別館"), (scene.CardId, scene.AuthorTitle));
        Assert.Equal(12, _vm.Parameters.Count);
        Assert.Equal("source_map.png", scene.MediaAttachments[0].SourcePath);
        Assert.True(File.Exists(Path.Combine(_folder.FullName, "sub0", "source_map.png")));
    }

    [Fact]
    public void Import_of_a_subfolder_written_from_the_same_book_gives_its_scenes_new_ids_and_its_links_follow()
    {
        var sub0 = Path.Combine(_folder.FullName, "sub0");
        _vm.StoryFolder = _folder.FullName;
        // The copy shares card 7's id, so the written book has 8 scenes but only 7 distinct ids.
        _vm.Change(() => _vm.Scenes.Add(new Scene { Id = _vm.Scenes[6].Id, CardId = 8, AuthorTitle = "写し", Role = SceneRole.Ending }));
        _vm.WriteBookCommand.Execute(null);
        // Changing the subfolder makes sub0 a different subfolder to import from.
        _vm.StorySubfolder = "mybook";
        _vm.PickFolder = _ => Task.FromResult<string?>(sub0);

        _vm.OpenImportBookDialogCommand.Execute(null);

        // All 8 scenes are imported as cards 9 to 16 with new ids. The shared id maps to one new
        // id, so there are 7 + 7 = 14 distinct ids. Card 9's default next follows its link to card
        // 10.
        Assert.Equal($"取り込みました: 8 シーン ({sub0})", _vm.ActiveHint);
        Assert.Equal(14, _vm.Scenes.Select(scene => scene.Id).Distinct().Count());
        Assert.Equal(_vm.Scenes.Single(scene => scene.CardId == 10).Id, _vm.Scenes.Single(scene => scene.CardId == 9).DefaultNext);
        // Undo removes the whole import as one change.
        _vm.Undo.Execute(null);
        Assert.Equal(8, _vm.Scenes.Count);
        _vm.Redo.Execute(null);
        Assert.Equal(14, _vm.Scenes.Select(scene => scene.Id).Distinct().Count());
    }

    [Fact]
    public void Test_run_asks_first_when_unsaved_and_starts_playback_at_the_title()
    {
        var asked = 0;
        _vm.Confirm = question =>
        {
            asked++;
            // The first run is refused by cancelling; the second answer lets it start at the title
            // card.
            question.Result = asked == 1 ? ConfirmResult.Cancelled : ConfirmResult.Secondary;
            return Task.CompletedTask;
        };
        // A new parameter leaves unsaved changes, which is what makes the run ask first.
        _vm.NewParameterCommand.Execute(null);

        _vm.LaunchTestRunCommand.Execute(null);
        Assert.False(_vm.IsPlaying);
        _vm.LaunchTestRunCommand.Execute(null);

        Assert.Equal(2, asked);
        Assert.Equal(1, _vm.PlaybackScene!.CardId);
        Assert.StartsWith("テスト走行中: #1", _vm.ActiveHint);
    }

    [Fact]
    public void Book_data_views_and_status_line_follow_the_book()
    {
        _vm.ActiveDocument!.Medias.Add(new MediaResource { Id = "m1" });
        _vm.ActiveDocument.Pages.Add(new Page { Contents = { new PageContent { MediaId = "m1" } } });
        _vm.AddSound("bgm");

        // A map line lists a card's targets by card number; for card 3 these are 4 and 6.
        Assert.Equal("3. 玄関ホール → 4, 6", _vm.MapEntries[2].Label);
        Assert.Equal(Enumerable.Range(1, 7), _vm.StepScenes.Select(scene => scene.CardId));
        Assert.Equal("2. あなたは差出人不明の招待状に導かれ、山奥の洋館へ辿り着いた。", _vm.MessageLines[1]);
        Assert.Equal(["4. failure: hp Add -1"], _vm.EventEntries.Select(entry => entry.Label));
        Assert.Equal("エラー 0 / 警告 0", _vm.ValidationSummary);
        Assert.Equal((2, 1), (_vm.InteriorCount, _vm.DetachedCount));
    }
}
