/*
 * Covers the story graph side of the main window's view model: JSON and manifest export, EPUB
 * export and import, validation with its repairs, playback, the role palette, scene creation, the
 * card graph and the scene editor's add and remove commands. Each test gets a fresh sample book
 * whose DiceRoller shows 6 on every die, so any 2d6 roll totals 12. It also gets a temporary
 * folder removed on dispose. Card finds a scene by its card number.
 */
using System.Text.Json;
using Avalonia;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Samples;
using GameBookMaker.Core.Serialization;

namespace GameBookMaker.Tests;

public sealed class StoryGraphTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("gbm-graph-");
    private readonly MainWindowViewModel _vm = new(SampleProjectFactory.Create()) { DiceRoller = _ => 6 };

    public void Dispose() => _folder.Delete(true);

    private Scene Card(int cardId) => _vm.Scenes.Single(scene => scene.CardId == cardId);

    [Fact]
    public void Export_json_writes_the_book_and_its_manifest()
    {
        _vm.PickFolder = _ => Task.FromResult<string?>(_folder.FullName);

        _vm.ExportJsonCommand.Execute(null);

        Assert.Equal(7, ProjectJsonSerializer.Load(Path.Combine(_folder.FullName, "BookModel.json")).Scenes.Count);
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(_folder.FullName, "IFManifest.json")));
        Assert.Equal(Card(1).Id, manifest.RootElement.GetProperty("StartScene").GetString());
        // The manifest names card 1's id as the start and counts the sample's 6 links.
        Assert.Equal(6, manifest.RootElement.GetProperty("TransitionCount").GetInt32());
    }

    [Fact]
    public void Epub_export_reports_what_it_leaves_out_and_import_opens_a_new_book()
    {
        var path = Path.Combine(_folder.FullName, "book.epub");
        _vm.PickSaveFile = (_, _) => Task.FromResult<string?>(path);
        _vm.PickFiles = (_, _) => Task.FromResult<IReadOnlyList<string>>([path]);
        // A choice to an unknown id is left out of the EPUB and named at the end of the status.
        _vm.Change(() => Card(3).Choices.Add(new ChoiceOption { Label = "x", Next = "lost" }));

        _vm.ExportEpubCommand.Execute(null);
        Assert.EndsWith("excluded: 3→lost", _vm.StatusText);
        // Import opens the EPUB as a second book, and card 3 keeps only its two original choices.
        _vm.ImportEpubCommand.Execute(null);

        Assert.Equal(2, _vm.OpenDocuments.Count);
        Assert.Equal(7, _vm.Scenes.Count);
        Assert.Equal(["奥の扉へ進む", "ここで調査を終える"], Card(3).Choices.Select(choice => choice.Label));

        // A file that is not an EPUB opens nothing, and the status says why.
        File.Delete(path);
        // This archive lacks META-INF/container.xml, the file the error message names.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create)) zip.CreateEntry("notes.txt");
        _vm.ImportEpubCommand.Execute(null);
        Assert.Equal(2, _vm.OpenDocuments.Count);
        Assert.Equal($"Import failed {path}: EPUB に META-INF/container.xml がありません。", _vm.StatusText);
    }

    [Fact]
    public void Validate_counts_errors_and_warnings_and_repairs_mend_them()
    {
        _vm.Change(() =>
        {
            Card(3).Choices[0].Next = "missing";
            Card(2).AuthorTitle = "";
            _vm.Scenes.Remove(Card(7));
            Card(4).OnEnter.Add(new Effect { Target = "luck", Value = "1" });
        });
        _vm.ValidateCommand.Execute(null);
        Assert.Equal((3, "NG"), (_vm.Errors, _vm.ValidationBadge));
        // Card 3's broken link shows as Error on its palette entry.
        Assert.Equal("Error", _vm.FilteredPaletteRefs.Single(reference => reference.CardId == 3).Status);

        _vm.SelectedScene = Card(3);
        // Repairing the selected scene clears the broken target rather than pointing it somewhere
        // else.
        _vm.RepairSelectedSceneCommand.Execute(null);
        Assert.Null(Card(3).Choices[0].Next);
        // Together these commands fill the empty title as Card 2, bring back a dead_end ending and
        // remove the effect on luck.
        _vm.RepairAllCommand.Execute(null);
        _vm.ClearUnknownIFFieldsCommand.Execute(null);

        Assert.Equal("Card 2", Card(2).AuthorTitle);
        Assert.Empty(Card(4).OnEnter);
        Assert.Equal(0, _vm.Errors);
        Assert.Contains(_vm.Scenes, scene => scene.EndingType == "dead_end");

        // Two scenes sharing an id (a hand-edited file) are reported, and the graph and the EPUB export still work.
        _vm.Change(() => _vm.Scenes.Add(new Scene { Id = Card(2).Id, CardId = 9, AuthorTitle = "写し", Role = SceneRole.Ending }));
        _vm.ValidateCommand.Execute(null);
        // The duplicate id is the only error left, and it comes first in the diagnostics.
        Assert.Equal((1, $"シーンIDが重複しています: {Card(2).Id}"), (_vm.Errors, _vm.Diagnostics[0].Message));
        // Both scenes with the shared id still appear in the graph: the 7 originals plus the copy.
        Assert.Equal(8, _vm.FilteredGraphScenes.Count);
        var path = Path.Combine(_folder.FullName, "copy.epub");
        _vm.PickSaveFile = (_, _) => Task.FromResult<string?>(path);
        _vm.ExportEpubCommand.Execute(null);
        Assert.Equal($"Exported {path}", _vm.StatusText);
    }

    [Fact]
    public void Playback_starts_steps_chooses_goes_back_and_stops()
    {
        _vm.StartPlaybackCommand.Execute(null);
        Assert.Equal("■ Stop", _vm.PlaybackButtonLabel);
        _vm.PlaybackNextCommand.Execute(null);
        _vm.PlaybackNextCommand.Execute(null);
        Assert.Equal(2, _vm.PlaybackChoices.Count);
        // The first choice at card 3 leads to card 4, whose dice check rolls 12 and succeeds to
        // card 5.
        _vm.PlayChoiceCommand.Execute(_vm.PlaybackChoices[0]);
        _vm.PlaybackNextCommand.Execute(null);
        Assert.StartsWith("#5 真相への糸口 (dice 12) | hp=10", _vm.PlaybackState);

        _vm.PlaybackBackCommand.Execute(null);
        Assert.Equal(4, _vm.PlaybackScene!.CardId);
        // Start toggles: the button reads Stop while playing, and a second Start stops playback.
        _vm.StartPlaybackCommand.Execute(null);
        Assert.Equal(("▶ Play", "stopped"), (_vm.PlaybackButtonLabel, _vm.PlaybackState));

        _vm.SelectedScene = Card(6);
        // Playback can also start at the selected scene instead of the title.
        _vm.StartPlaybackFromSelectedScene();
        Assert.Equal(6, _vm.PlaybackScene!.CardId);
    }

    [Fact]
    public void Palette_filters_selects_and_drops_a_scene_of_its_role()
    {
        _vm.PaletteFilter = "ending";
        // The ending filter keeps cards 5, 6 and 7.
        Assert.Equal([5, 6, 7], _vm.FilteredPaletteRefs.Select(reference => reference.CardId));
        _vm.SelectedPaletteRef = _vm.FilteredPaletteRefs[0];
        Assert.Same(Card(5), _vm.SelectedScene);

        // Dropping a palette entry creates a new scene with that entry's role at the drop point.
        // It is numbered 8 and then also shows under the filter.
        _vm.DropRole(_vm.FilteredPaletteRefs[1], new Point(300, 500));

        var dropped = Card(8);
        Assert.Equal((SceneRole.Ending, 300d, 500d), (dropped.Role, dropped.Position.X, dropped.Position.Y));
        Assert.Equal(4, _vm.FilteredPaletteRefs.Count);
    }

    [Fact]
    public void New_scene_takes_the_chosen_role_and_type()
    {
        // The role search ignores case: "en" finds both Opening and Ending.
        _vm.NewRoleSearch = "en";
        Assert.Equal(["Opening", "Ending"], _vm.NewRoleChoicesView);
        _vm.SelectedNewRole = "Ending";
        _vm.NewSceneType = "TrueEnd";
        _vm.CreateSceneCommand.Execute(null);
        _vm.ClearNewRoleSearchCommand.Execute(null);

        Assert.Equal((SceneRole.Ending, "TrueEnd"), (Card(8).Role, Card(8).EndingType));
        // Clearing the search shows all four roles again.
        Assert.Equal(4, _vm.NewRoleChoicesView.Count());
    }

    [Fact]
    public void Express_scene_needs_an_id_then_adds_its_choice_with_costs_and_saves()
    {
        var path = Path.Combine(_folder.FullName, "book.json");
        _vm.PickSaveFile = (_, _) => Task.FromResult<string?>(path);
        _vm.CreateExpressSceneCommand.Execute(null);
        // Without a SceneId nothing is created, and the status says why.
        Assert.Equal("SceneId は必須です。", _vm.StatusText);

        _vm.NewSceneId = "cellar";
        _vm.NewSceneTitle = "地下室";
        _vm.NewChoiceText = "戻る";
        // The target "3" is a card number and resolves to card 3's id. The cost 2 becomes an hp
        // effect of -2, and metric names are lowercased, so MP becomes mp.
        _vm.NewChoiceTarget = "3";
        _vm.NewChoiceCost = "2";
        _vm.NewMetricsDelta = "{MP 1, str -1}";
        _vm.CreateExpressSceneCommand.Execute(null);

        var choice = _vm.Scenes.Single(scene => scene.Id == "cellar").Choices.Single();
        Assert.Equal(Card(3).Id, choice.Next);
        Assert.Equal(["hp -2", "mp 1", "str -1"], choice.Effects.Select(effect => $"{effect.Target} {effect.Value}"));
        // The express scene is saved to the path the save dialog returns.
        Assert.Contains(ProjectJsonSerializer.Load(path).Scenes, scene => scene.Id == "cellar");
    }

    [Fact]
    public void Graph_places_cards_draws_edges_and_filters()
    {
        // The sample has 7 cards, 6 edges and 6 transitions.
        Assert.Equal((7, 6, 6), (_vm.FilteredGraphScenes.Count, _vm.Edges.Count, _vm.TotalTransitions));
        var edge = _vm.Edges.Single(candidate => candidate.Link.Kind == "failure");
        Assert.Equal((new Point(1140, 115), new Point(1160, 235)), (edge.StartPoint, edge.EndPoint));

        // Only card 4 matches the filter text, so no edge has both ends visible and none are
        // drawn.
        _vm.StoryGraphFilter = "判定";
        Assert.Equal(4, _vm.FilteredGraphScenes.Single().Scene.CardId);
        Assert.Empty(_vm.Edges);
    }

    [Fact]
    public void Scene_editor_adds_and_removes_choices_effects_media_and_parameters()
    {
        _vm.PickFiles = (_, _) => Task.FromResult<IReadOnlyList<string>>(["/images/hall.png"]);
        _vm.SelectedScene = Card(3);

        _vm.AddChoiceCommand.Execute(null);
        var choice = Card(3).Choices[2];
        _vm.AddChoiceEffectCommand.Execute(choice);
        _vm.AddOnEnterEffectCommand.Execute(null);
        _vm.AddMediaAttachmentCommand.Execute(null);
        // Each of the four add commands counts as one atomic change, and a new choice effect
        // targets hp.
        Assert.Equal(("hp", 1, 1, 4), (choice.Effects.Single().Target, Card(3).OnEnter.Count, Card(3).MediaAttachments.Count, _vm.AtomicChanges));

        _vm.RemoveChoiceEffectCommand.Execute(choice.Effects[0]);
        _vm.RemoveOnEnterEffectCommand.Execute(Card(3).OnEnter[0]);
        _vm.RemoveMediaCommand.Execute(Card(3).MediaAttachments[0]);
        _vm.RemoveChoiceCommand.Execute(choice);
        // The sample's 11 parameters drop to 10.
        _vm.RemoveParameterCommand.Execute(_vm.Parameters[1]);

        Assert.Equal((2, 0, 0, 0, 10), (Card(3).Choices.Count, choice.Effects.Count, Card(3).OnEnter.Count, Card(3).MediaAttachments.Count, _vm.Parameters.Count));
    }
}
