/*
 * Story graph tab: it imports and exports the book as EPUB and JSON, validates it, plays it
 * through a PlayEngine, and lets the author create, repair and edit scenes shown as a palette and
 * a graph. RefreshStoryGraph is the hub: it reruns validation, rebuilds the filtered palette
 * entries, graph nodes and edges, then raises notifications for every derived count. Edits go
 * through Change, or through EditScene for the selected scene. CreateExpressSceneAsync groups its
 * steps between BeginEdit and CommitEdit. Playback state lives only in _engine, and each playback
 * step re-raises the playback properties so the view reads them again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using System.Xml;
using Avalonia;
using Avalonia.Media;
using GameBookMaker.Core.Interpreter;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Renderers;
using GameBookMaker.Core.Serialization;
using GameBookMaker.Core.Validators;
using Effect = GameBookMaker.Core.Models.Effect;

namespace GameBookMaker.Authoring.ViewModels;

/// <summary>The story graph tab: import and export, validation, playback, palette, graph, repairs and the scene editor.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Null means playback is stopped; every start builds a new engine, and stopping drops it.
    /// </summary>
    private PlayEngine? _engine;
    private string _paletteFilter = "";
    private string _storyGraphFilter = "";
    private string _newRoleSearch = "";
    private string? _selectedNewRole;
    private string _newSceneRole = nameof(SceneRole.Normal);
    private string _newSceneType = "";
    private PaletteRef? _selectedPaletteRef;
    private Scene? _paletteScene;
    private Scene? _selectedScene;
    private string _statusText = "";

    /// <summary>Gives one die of the given sides; tests answer it, the program rolls at random.</summary>
    public Func<int, int>? DiceRoller { get; set; }

    public ICommand ImportEpubCommand { get; private set; } = null!;
    public ICommand ExportEpubCommand { get; private set; } = null!;
    public ICommand ExportJsonCommand { get; private set; } = null!;
    public ICommand ValidateCommand { get; private set; } = null!;
    public ICommand StartPlaybackCommand { get; private set; } = null!;
    public ICommand PlaybackNextCommand { get; private set; } = null!;
    public ICommand PlaybackBackCommand { get; private set; } = null!;
    public ICommand PlayChoiceCommand { get; private set; } = null!;
    public ICommand RefreshPaletteCommand { get; private set; } = null!;
    public ICommand ClearNewRoleSearchCommand { get; private set; } = null!;
    public ICommand CreateSceneCommand { get; private set; } = null!;
    public ICommand CreateExpressSceneCommand { get; private set; } = null!;
    public ICommand RepairSelectedSceneCommand { get; private set; } = null!;
    public ICommand RepairAllCommand { get; private set; } = null!;
    public ICommand ClearUnknownIFFieldsCommand { get; private set; } = null!;
    public ICommand AddChoiceCommand { get; private set; } = null!;
    public ICommand RemoveChoiceCommand { get; private set; } = null!;
    public ICommand AddChoiceEffectCommand { get; private set; } = null!;
    public ICommand RemoveChoiceEffectCommand { get; private set; } = null!;
    public ICommand AddOnEnterEffectCommand { get; private set; } = null!;
    public ICommand RemoveOnEnterEffectCommand { get; private set; } = null!;
    public ICommand AddMediaAttachmentCommand { get; private set; } = null!;

    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

    public IReadOnlyList<ValidationIssue> Diagnostics { get; private set; } = [];

    public int Errors => Diagnostics.Count(issue => issue.Severity == ValidationSeverity.Error);

    public int Warnings => Diagnostics.Count(issue => issue.Severity == ValidationSeverity.Warning);

    /// <summary>
    /// Everything that is neither an error nor a warning counts as info.
    /// </summary>
    public int Infos => Diagnostics.Count - Errors - Warnings;

    /// <summary>
    /// Errors take precedence over warnings, so a book with one of each shows "NG".
    /// </summary>
    public string ValidationBadge => Errors > 0 ? "NG" : Warnings > 0 ? "WARN" : "OK";

    public IBrush ValidationBadgeColor => Errors > 0 ? Brushes.IndianRed : Warnings > 0 ? Brushes.DarkGoldenrod : Brushes.SeaGreen;

    public int StoryFlags => ActiveDocument?.Parameters.Count ?? 0;

    /// <summary>
    /// Distinct non-blank targets across all choices, so two choices into the same scene count
    /// once.
    /// </summary>
    public int UniqueChoiceTargets => Scenes.SelectMany(scene => scene.Choices).Select(choice => choice.Next).Where(next => !string.IsNullOrWhiteSpace(next)).Distinct().Count();

    public ObservableCollection<Scene> Scenes => ActiveDocument?.Project.Scenes ?? [];

    public ObservableCollection<GameParameter> Parameters => ActiveDocument?.Parameters ?? [];

    /// <summary>The choices' targets: the book's own scene list, so that a refresh hands the target boxes the same list and keeps what they show.</summary>
    public ObservableCollection<Scene> SceneTargetOptions => Scenes;

    public IReadOnlyList<EffectKind> EffectKindOptions { get; } = Enum.GetValues<EffectKind>();

    public IReadOnlyList<ParameterSetupMode> ParameterSetupModeOptions { get; } = Enum.GetValues<ParameterSetupMode>();

    public Scene? SelectedScene { get => _selectedScene; set => SetField(ref _selectedScene, value); }

    // Playback
    public bool IsPlaying => _engine is not null;

    public string PlaybackButtonLabel => IsPlaying ? "■ Stop" : "▶ Play";

    /// <summary>
    /// Reads like "#3 Cave (dice 5) | hp=10 gold=2"; the dice part appears only when the engine
    /// holds a last roll.
    /// </summary>
    public string PlaybackState => _engine?.Current is not { } scene
        ? "stopped"
        : $"#{scene.CardId} {scene.AuthorTitle}{(_engine.LastRoll is { } roll ? $" (dice {roll})" : "")} | " +
          string.Join(" ", _engine.Values.Select(pair => $"{pair.Key}={pair.Value}"));

    /// <summary>
    /// Without an engine or a current scene this is an empty list, so the choice buttons disappear.
    /// </summary>
    public IReadOnlyList<ChoiceOption> PlaybackChoices => (IReadOnlyList<ChoiceOption>?)_engine?.Current?.Choices ?? [];

    public Scene? PlaybackScene => _engine?.Current;

    // Palette
    public string PaletteFilter { get => _paletteFilter; set { SetField(ref _paletteFilter, value); RefreshStoryGraph(); } }

    public IReadOnlyList<PaletteRef> FilteredPaletteRefs { get; private set; } = [];

    public PaletteRef? SelectedPaletteRef
    {
        get => _selectedPaletteRef;
        set
        {
            SetField(ref _selectedPaletteRef, value);
            // A refresh hands the list's selection back as an equal entry: only another scene moves the editor.
            if (value is null || value.Scene == _paletteScene) return;
            _paletteScene = value.Scene;
            SelectedScene = value.Scene;
        }
    }

    // New scene
    public string NewRoleSearch { get => _newRoleSearch; set { SetField(ref _newRoleSearch, value); OnPropertyChanged(nameof(NewRoleChoicesView)); } }

    /// <summary>
    /// Case-insensitive substring match on the trimmed search; an empty search lists every role
    /// name.
    /// </summary>
    public IEnumerable<string> NewRoleChoicesView => Enum.GetNames<SceneRole>().Where(role => role.Contains(NewRoleSearch.Trim(), StringComparison.OrdinalIgnoreCase));

    public string? SelectedNewRole
    {
        get => _selectedNewRole;
        set
        {
            SetField(ref _selectedNewRole, value);
            // Clearing the selection keeps the previously chosen role.
            if (value is not null) NewSceneRole = value;
        }
    }

    public string NewSceneRole { get => _newSceneRole; set => SetField(ref _newSceneRole, value); }

    public string NewSceneType { get => _newSceneType; set => SetField(ref _newSceneType, value); }

    public string NewSceneId { get; set; } = "";
    public string NewSceneTitle { get; set; } = "";
    public string NewSceneBody { get; set; } = "";
    public string NewChoiceText { get; set; } = "";
    public string NewChoiceTarget { get; set; } = "";
    public string NewChoiceCost { get; set; } = "";
    public string NewMetricsDelta { get; set; } = "";

    // Graph
    public string StoryGraphFilter { get => _storyGraphFilter; set { SetField(ref _storyGraphFilter, value); RefreshStoryGraph(); } }

    public IReadOnlyList<GraphNode> FilteredGraphScenes { get; private set; } = [];

    public IReadOnlyList<GraphEdge> Edges { get; private set; } = [];

    /// <summary>
    /// Counts every link of every scene, so repeated links to one target all count.
    /// </summary>
    public int TotalTransitions => Scenes.Sum(scene => scene.Links().Count());

    public int AtomicChanges => ActiveDocument?.ChangeCount ?? 0;

    public string HtmlHelpHint => "本文はHTML/EPUBでエスケープされ、改行は <br> になります。タグは書けません。";

    private void InitializeStoryGraph()
    {
        ImportEpubCommand = RelayCommand.From(ImportEpubAsync);
        ExportEpubCommand = RelayCommand.From(ExportEpubAsync);
        ExportJsonCommand = RelayCommand.From(ExportJsonAsync);
        ValidateCommand = new RelayCommand(_ =>
        {
            RefreshStoryGraph();
            StatusText = $"Validated: {Errors} error(s), {Warnings} warning(s)";
        });
        StartPlaybackCommand = new RelayCommand(_ =>
        {
            // One button both starts and stops, depending on whether an engine exists.
            if (IsPlaying) StopPlayback();
            else StartPlayback(null);
        });
        PlaybackNextCommand = new RelayCommand(_ => Play(engine => engine.Next()));
        PlaybackBackCommand = new RelayCommand(_ => Play(engine => engine.Back()));
        PlayChoiceCommand = new RelayCommand(choice =>
        {
            if (choice is ChoiceOption option) Play(engine => engine.Choose(option));
        });
        RefreshPaletteCommand = new RelayCommand(_ => RefreshStoryGraph());
        ClearNewRoleSearchCommand = new RelayCommand(_ => NewRoleSearch = "");
        // The role text is parsed case-insensitively, and an unknown name falls back to Normal.
        CreateSceneCommand = new RelayCommand(_ => AddScene(
            Enum.TryParse<SceneRole>(NewSceneRole, true, out var role) ? role : SceneRole.Normal, NextScenePosition()));
        CreateExpressSceneCommand = RelayCommand.From(CreateExpressSceneAsync);
        RepairSelectedSceneCommand = new RelayCommand(_ =>
        {
            if (SelectedScene is { } scene) Change(() => RepairScene(scene));
        });
        RepairAllCommand = new RelayCommand(_ => Change(RepairAll));
        ClearUnknownIFFieldsCommand = new RelayCommand(_ => Change(ClearUnknownEffects));
        AddChoiceCommand = new RelayCommand(_ => EditScene(scene => scene.Choices.Add(new ChoiceOption { Label = "選択肢" })));
        RemoveChoiceCommand = new RelayCommand(choice => EditScene(scene => scene.Choices.Remove((ChoiceOption)choice!)));
        // Goes through Change on the passed choice rather than EditScene, so it works even when no
        // scene is selected.
        AddChoiceEffectCommand = new RelayCommand(choice => Change(() => ((ChoiceOption)choice!).Effects.Add(NewEffect())));
        RemoveChoiceEffectCommand = new RelayCommand(effect => EditScene(scene =>
        {
            // The parameter is only the effect, so every choice of the selected scene is searched
            // for it.
            foreach (var choice in scene.Choices) choice.Effects.Remove((Effect)effect!);
        }));
        AddOnEnterEffectCommand = new RelayCommand(_ => EditScene(scene => scene.OnEnter.Add(NewEffect())));
        RemoveOnEnterEffectCommand = new RelayCommand(effect => EditScene(scene => scene.OnEnter.Remove((Effect)effect!)));
        AddMediaAttachmentCommand = RelayCommand.From(async () =>
        {
            if (SelectedScene is null || PickFiles is null) return;
            var paths = await PickFiles("メディアを添付", true);
            EditScene(scene =>
            {
                foreach (var path in paths) scene.MediaAttachments.Add(new MediaAttachment { SourcePath = path });
            });
        });
    }

    /// <summary>
    /// New effects target the first parameter, or "" in a book without parameters, with a value of
    /// "1".
    /// </summary>
    private Effect NewEffect() => new() { Target = Parameters.FirstOrDefault()?.Id ?? "", Value = "1" };

    private void EditScene(Action<Scene> edit)
    {
        if (SelectedScene is { } scene) Change(() => edit(scene));
    }

    public void StartPlayback(Scene? from)
    {
        if (ActiveDocument is null) return;
        // Each start builds a new engine over the current project and roller, so an earlier run's
        // values are not carried over.
        _engine = new PlayEngine(ActiveDocument.Project, DiceRoller);
        _engine.Start(from);
        RaisePlayback();
    }

    public void StartPlaybackFromSelectedScene() => StartPlayback(SelectedScene);

    private void StopPlayback()
    {
        _engine = null;
        RaisePlayback();
    }

    private void Play(Func<PlayEngine, bool> step)
    {
        if (_engine is null) return;
        // A successful step clears the status; a refused step leaves the engine where it was and
        // shows a message.
        StatusText = step(_engine) ? "" : "進めません (判定失敗、または遷移先なし)";
        RaisePlayback();
    }

    private void RaisePlayback()
    {
        foreach (var name in new[] { nameof(IsPlaying), nameof(PlaybackButtonLabel), nameof(PlaybackState), nameof(PlaybackChoices), nameof(PlaybackScene) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// New cards go 280 units right of the rightmost card at y 40: cards at x 0 and 560 give (840,
    /// 40), and an empty book gives (0, 40).
    /// </summary>
    private Point NextScenePosition() =>
        new(Scenes.Select(scene => scene.Position.X).DefaultIfEmpty(-280).Max() + 280, 40);

    public Scene? AddScene(SceneRole role, Point at, string? id = null)
    {
        if (ActiveDocument is null) return null;
        // The card number is one above the highest in use; a blank NewSceneType gives no
        // EndingType, and any other value is trimmed.
        var scene = new Scene
        {
            CardId = Scenes.Select(candidate => candidate.CardId).DefaultIfEmpty(0).Max() + 1,
            Role = role,
            AuthorTitle = $"New {role}",
            EndingType = string.IsNullOrWhiteSpace(NewSceneType) ? null : NewSceneType.Trim(),
            Position = new GraphPosition { X = at.X, Y = at.Y }
        };
        // A given id replaces the one the new Scene starts with.
        if (id is not null) scene.Id = id;
        Change(() => Scenes.Add(scene));
        SelectedScene = scene;
        return scene;
    }

    /// <summary>Drop of a palette ref onto the graph: a new scene of that ref's role at the drop point.</summary>
    public void DropRole(object? data, Point at)
    {
        if (data is PaletteRef reference) AddScene(reference.Role, at);
    }

    private async Task CreateExpressSceneAsync()
    {
        if (ActiveDocument is null) return;
        if (string.IsNullOrWhiteSpace(NewSceneId))
        {
            StatusText = "SceneId は必須です。";
            return;
        }

        // The duplicate check compares the trimmed id case-sensitively.
        if (Scenes.Any(scene => scene.Id == NewSceneId.Trim()))
        {
            StatusText = $"SceneId が重複しています: {NewSceneId}";
            return;
        }

        // The target text is taken as a scene id or a card number, whichever the first matching
        // scene in list order meets; "4" picks card 4. Unmatched text is kept raw, and RepairScene
        // below clears it.
        var choice = new ChoiceOption
        {
            Label = NewChoiceText,
            Next = Scenes.FirstOrDefault(scene => scene.Id == NewChoiceTarget.Trim() || scene.CardId.ToString(CultureInfo.InvariantCulture) == NewChoiceTarget.Trim())?.Id ?? NewChoiceTarget.Trim()
        };
        // A cost of "3" becomes an effect of "-3" on the first life parameter; without a life
        // parameter or a valid integer no cost effect is added.
        if (int.TryParse(NewChoiceCost, CultureInfo.InvariantCulture, out var cost) && Parameters.FirstOrDefault(parameter => parameter.IsLifeParameter) is { } life)
        {
            choice.Effects.Add(new Effect { Target = life.Id, Value = (-cost).ToString(CultureInfo.InvariantCulture) });
        }

        // "{hp 2, gold -1}" splits into "hp 2" and "gold -1". A pair needs exactly two
        // space-separated parts; others are skipped.
        foreach (var pair in NewMetricsDelta.Trim('{', '}', ' ').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) continue;
            // The name is matched case-insensitively to a parameter id or display name, otherwise
            // used as written.
            var target = Parameters.FirstOrDefault(parameter => parameter.Id.Equals(parts[0], StringComparison.OrdinalIgnoreCase) ||
                parameter.DisplayName.Equals(parts[0], StringComparison.OrdinalIgnoreCase))?.Id ?? parts[0];
            choice.Effects.Add(new Effect { Target = target, Value = parts[1] });
        }

        // AddScene's own Change call runs inside this bracket, so adding and filling the scene
        // form one edit.
        ActiveDocument.BeginEdit();
        var scene = AddScene(SceneRole.Normal, NextScenePosition(), NewSceneId.Trim())!;
        scene.AuthorTitle = string.IsNullOrWhiteSpace(NewSceneTitle) ? scene.Id : NewSceneTitle;
        scene.DisplayTitle = scene.AuthorTitle;
        scene.Body = NewSceneBody;
        if (!string.IsNullOrWhiteSpace(NewChoiceText)) scene.Choices.Add(choice);
        // Clears the choice target here when it names no scene in the book.
        RepairScene(scene);
        ActiveDocument.CommitEdit();
        await SaveBookAsync();
        // FilePath is read after saving, so the message shows whether the save produced a file.
        StatusText = $"Created {scene.Id}" + (ActiveDocument.FilePath is null ? " (not saved)" : $", saved {ActiveDocument.FilePath}");
    }

    /// <summary>
    /// Links to ids not in the book become null, and a blank author title becomes "Card n" from the
    /// card number.
    /// </summary>
    private void RepairScene(Scene scene)
    {
        var ids = Scenes.Select(candidate => candidate.Id).ToHashSet();
        if (scene.DefaultNext is { } next && !ids.Contains(next)) scene.DefaultNext = null;
        foreach (var choice in scene.Choices.Where(choice => choice.Next is { } target && !ids.Contains(target))) choice.Next = null;
        foreach (var tier in scene.DiceCheck?.Tiers.Where(tier => tier.Next is { } target && !ids.Contains(target)) ?? []) tier.Next = null;
        if (string.IsNullOrWhiteSpace(scene.AuthorTitle)) scene.AuthorTitle = $"Card {scene.CardId}";
    }

    private void RepairAll()
    {
        foreach (var scene in Scenes) RepairScene(scene);
        // A dead_end ending (case-insensitive) is added only if none exists, placed on the row at
        // y 320.
        if (!Scenes.Any(scene => scene.Role == SceneRole.Ending && string.Equals(scene.EndingType, "dead_end", StringComparison.OrdinalIgnoreCase)))
        {
            Scenes.Add(new Scene
            {
                CardId = Scenes.Select(scene => scene.CardId).DefaultIfEmpty(0).Max() + 1,
                Role = SceneRole.Ending,
                EndingType = "dead_end",
                AuthorTitle = "体力ゼロ",
                Body = "あなたは死んでしまった",
                Position = new GraphPosition { X = NextScenePosition().X, Y = 320 }
            });
        }
    }

    private void ClearUnknownEffects()
    {
        var ids = Parameters.Select(parameter => parameter.Id).ToHashSet();
        foreach (var scene in Scenes)
        {
            var lists = new[] { scene.OnEnter, scene.OnExit }
                .Concat(scene.Choices.Select(choice => choice.Effects))
                .Concat(scene.DiceCheck?.Tiers.Select(tier => tier.Effects) ?? []);
            foreach (var effects in lists)
            {
                // Only non-blank targets naming no parameter are removed, so blank targets stay;
                // ToList takes a snapshot so the list can be changed while looping.
                foreach (var effect in effects.Where(effect => !string.IsNullOrWhiteSpace(effect.Target) && !ids.Contains(effect.Target)).ToList())
                {
                    effects.Remove(effect);
                }
            }
        }
    }

    private async Task ExportJsonAsync()
    {
        if (ActiveDocument is not { } document || PickFolder is null || await PickFolder("JSON の書き出し先") is not { } folder) return;
        ProjectJsonSerializer.Save(document.Project, Path.Combine(folder, "BookModel.json"));
        // The manifest records the title scene as StartScene and the same transition count the
        // graph shows.
        var manifest = new
        {
            document.Project.Meta.Title,
            document.Project.Meta.Author,
            StartScene = document.Project.TitleScene?.Id,
            SceneCount = document.Project.Scenes.Count,
            TransitionCount = TotalTransitions
        };
        File.WriteAllText(Path.Combine(folder, "IFManifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        StatusText = $"Wrote BookModel.json + IFManifest.json to {folder}";
    }

    private async Task ExportEpubAsync()
    {
        if (ActiveDocument is not { } document || PickSaveFile is null || await PickSaveFile("EPUB を書き出す", $"{document.Title}.epub") is not { } path) return;
        // Export returns the items it left out, and they are listed in the status.
        var excluded = EpubExporter.Export(document.Project, path);
        StatusText = excluded.Count == 0 ? $"Exported {path}" : $"Exported {path}; excluded: {string.Join(", ", excluded)}";
    }

    private async Task ImportEpubAsync()
    {
        if (PickFiles is null || (await PickFiles("EPUB を読み込む", false)).FirstOrDefault() is not { } path) return;
        try
        {
            // The import opens as a new document; only the exception types listed below are turned
            // into a status message.
            OpenDocument(new BookDocument(EpubImporter.Import(path)));
            StatusText = $"Imported {path}: {Scenes.Count} scene(s)";
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException or IOException or InvalidOperationException or KeyNotFoundException)
        {
            StatusText = $"Import failed {path}: {exception.Message}";
        }
    }

    private void RefreshStoryGraph()
    {
        Diagnostics = ActiveDocument is null ? [] : ProjectValidator.Validate(ActiveDocument.Project);
        // A blank filter matches every scene; otherwise a scene matches on its exact card number,
        // or on a case-insensitive substring of its role or author title. "3" matches card 3 and
        // any title containing "3".
        bool Matches(Scene scene, string filter) => string.IsNullOrWhiteSpace(filter) ||
            scene.CardId.ToString(CultureInfo.InvariantCulture) == filter.Trim() ||
            scene.Role.ToString().Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase) ||
            scene.AuthorTitle.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);
        var ordered = Scenes.OrderBy(scene => scene.CardId).ToList();
        // A scene's status is the alphabetically first severity name among its issues, so Error
        // outranks Warning; a scene with no issues shows "OK".
        FilteredPaletteRefs = ordered.Where(scene => Matches(scene, PaletteFilter))
            .Select(scene => new PaletteRef(scene, Diagnostics.Where(issue => issue.SceneId == scene.Id)
                .Select(issue => issue.Severity.ToString()).OrderBy(severity => severity).FirstOrDefault() ?? "OK"))
            .ToList();
        FilteredGraphScenes = ordered.Where(scene => Matches(scene, StoryGraphFilter)).Select(scene => new GraphNode(scene)).ToList();
        // DistinctBy keeps the first node of a repeated id so ToDictionary cannot throw.
        var nodes = FilteredGraphScenes.DistinctBy(node => node.Scene.Id).ToDictionary(node => node.Scene.Id);
        // Only links whose target is shown become edges; links to filtered-out or unknown scenes
        // are dropped.
        Edges = FilteredGraphScenes.SelectMany(node => node.Scene.Links()
                .Where(link => nodes.ContainsKey(link.ToSceneId))
                .Select(link => new GraphEdge(node, nodes[link.ToSceneId], link)))
            .ToList();
        // All derived values are announced after the rebuild, because most of them are computed
        // properties with no setter of their own.
        foreach (var name in new[]
                 {
                     nameof(Diagnostics), nameof(Errors), nameof(Warnings), nameof(Infos), nameof(ValidationBadge), nameof(ValidationBadgeColor),
                     nameof(StoryFlags), nameof(UniqueChoiceTargets), nameof(Scenes), nameof(Parameters), nameof(SceneTargetOptions),
                     nameof(FilteredPaletteRefs), nameof(FilteredGraphScenes), nameof(Edges), nameof(TotalTransitions), nameof(AtomicChanges)
                 })
        {
            OnPropertyChanged(name);
        }
    }
}
