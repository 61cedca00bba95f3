/*
 * Story folder tab: it reads and writes the active book as story.json under a chosen folder and
 * subfolder, merges another subfolder's story.json into the book, starts a test run, and builds
 * the read-only book-data lists the tab shows. Setting StoryFolder or StorySubfolder reruns
 * RefreshStoryFolder, which recomputes every list and counter from the active project and then
 * raises all their notifications together. Loading goes through BeginEdit, Replace and CommitEdit,
 * and merging goes through Change, so both act as edits of the document. Writing saves the project
 * to the folder without changing the document's FilePath.
 */
using System.Windows.Input;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Serialization;
using GameBookMaker.Core.Validators;

namespace GameBookMaker.Authoring.ViewModels;

/// <summary>The story folder tab: {StoryFolder}/{StorySubfolder}/story.json, the book-data views and the status line.</summary>
public sealed partial class MainWindowViewModel
{
    private string? _storyFolder;
    private string _storySubfolder = "";
    private int _selectedTabIndex;
    private string _activeHint = "";

    /// <summary>
    /// The refresh runs on every set, even when the value is unchanged.
    /// </summary>
    public string? StoryFolder { get => _storyFolder; set { SetField(ref _storyFolder, value); RefreshStoryFolder(); } }

    public string StorySubfolder { get => _storySubfolder; set { SetField(ref _storySubfolder, value); RefreshStoryFolder(); } }

    public int SelectedTabIndex { get => _selectedTabIndex; set => SetField(ref _selectedTabIndex, value); }

    public string ActiveHint { get => _activeHint; set => SetField(ref _activeHint, value); }

    public string StoryInfoText { get; private set; } = "";

    public string ValidationSummary { get; private set; } = "";

    public int InteriorCount { get; private set; }

    public int DetachedCount { get; private set; }

    public IReadOnlyList<LabelItem> MapEntries { get; private set; } = [];

    public IReadOnlyList<Scene> StepScenes { get; private set; } = [];

    public IReadOnlyList<string> MessageLines { get; private set; } = [];

    public IReadOnlyList<LabelItem> EventEntries { get; private set; } = [];

    public IReadOnlyList<LabelItem> BgmEntries { get; private set; } = [];

    public ICommand PickStoryFolderCommand { get; private set; } = null!;
    public ICommand LoadBookCommand { get; private set; } = null!;
    public ICommand WriteBookCommand { get; private set; } = null!;
    public ICommand OpenImportBookDialogCommand { get; private set; } = null!;
    public ICommand LaunchTestRunCommand { get; private set; } = null!;
    public ICommand Undo { get; private set; } = null!;
    public ICommand Redo { get; private set; } = null!;

    /// <summary>
    /// A blank subfolder falls back to "sub0", any other is trimmed: folder "/s" with subfolder "
    /// ch2 " gives "/s/ch2/story.json". StoryFolder must not be null.
    /// </summary>
    private string StoryJsonPath(string? subfolder = null) =>
        Path.Combine(StoryFolder!, string.IsNullOrWhiteSpace(subfolder ?? StorySubfolder) ? "sub0" : (subfolder ?? StorySubfolder).Trim(), "story.json");

    private void InitializeStoryFolder()
    {
        PickStoryFolderCommand = RelayCommand.From(async () =>
        {
            if (PickFolder is not null && await PickFolder("物語フォルダを選択") is { } folder) StoryFolder = folder;
        });
        LoadBookCommand = new RelayCommand(_ => LoadStoryJson());
        WriteBookCommand = new RelayCommand(_ => WriteStoryJson());
        OpenImportBookDialogCommand = RelayCommand.From(ImportFromSubfolderAsync);
        LaunchTestRunCommand = RelayCommand.From(LaunchTestRunAsync);
        // No active document counts the same as having nothing to undo.
        Undo = new RelayCommand(_ => ActiveHint = ActiveDocument?.Undo() == true ? "元に戻しました" : "元に戻す変更がありません");
        Redo = new RelayCommand(_ => ActiveHint = ActiveDocument?.Redo() == true ? "やり直しました" : "やり直す変更がありません");
    }

    private void LoadStoryJson()
    {
        // Both a folder and an open book are required, otherwise the method does nothing.
        if (StoryFolder is null || ActiveDocument is not { } document) return;
        var path = StoryJsonPath();
        if (!File.Exists(path))
        {
            ActiveHint = $"story.json がありません: {path}";
            return;
        }

        // The replacement is bracketed as a single edit, and Refresh afterwards rebuilds every tab
        // from the new project.
        document.BeginEdit();
        document.Replace(ProjectJsonSerializer.Load(path));
        document.CommitEdit();
        ActiveHint = $"読み込みました: {path}";
        Refresh();
    }

    private void WriteStoryJson()
    {
        if (StoryFolder is null || ActiveDocument is null) return;
        var path = StoryJsonPath();
        // Only the project is written; nothing in this method changes the document's FilePath.
        ProjectJsonSerializer.Save(ActiveDocument.Project, path);
        ActiveHint = $"書き込みました: {path}";
    }

    /// <summary>Merges another subfolder's story.json into the active book; its source_* media are written into this book's subfolder.</summary>
    private async Task ImportFromSubfolderAsync()
    {
        if (StoryFolder is null || ActiveDocument is not { } document || PickFolder is null) return;
        if (await PickFolder("取り込むサブフォルダを選択") is not { } folder) return;
        var path = Path.Combine(folder, "story.json");
        if (!File.Exists(path))
        {
            ActiveHint = $"story.json がありません: {path}";
            return;
        }

        var imported = ProjectJsonSerializer.Load(path);
        // Files are copied into the active subfolder, which is created first if it does not exist.
        var target = Path.GetDirectoryName(StoryJsonPath())!;
        Directory.CreateDirectory(target);
        // Only file names starting with "source_" are copied, overwriting any file of that name:
        // "img/source_a.png" is copied from the picked folder to target/source_a.png and returned
        // as "source_a.png". Other paths come back unchanged.
        string Resolve(string source)
        {
            if (!Path.GetFileName(source).StartsWith("source_", StringComparison.Ordinal)) return source;
            File.Copy(Path.Combine(folder, source), Path.Combine(target, Path.GetFileName(source)), true);
            return Path.GetFileName(source);
        }

        // An imported scene whose id is taken gets a new one, and the imported links follow it.
        var taken = document.Project.Scenes.Select(scene => scene.Id).ToHashSet();
        // DistinctBy keeps the first scene of a repeated imported id so ToDictionary cannot throw;
        // an id the book already uses is given a fresh 32-hex-digit GUID.
        var ids = imported.Scenes.DistinctBy(scene => scene.Id).ToDictionary(scene => scene.Id, scene => taken.Contains(scene.Id) ? Guid.NewGuid().ToString("N") : scene.Id);
        // Targets naming an imported scene are renamed along with it; null targets and targets
        // outside the import are left as they are.
        string? Follow(string? next) => next is not null && ids.TryGetValue(next, out var id) ? id : next;
        Change(() =>
        {
            // Imported cards are numbered after the book's highest card in their old card order:
            // with a maximum of 7 and three imports they become 8, 9 and 10. An empty book starts
            // at 1.
            var nextCard = document.Project.Scenes.Select(scene => scene.CardId).DefaultIfEmpty(0).Max();
            foreach (var scene in imported.Scenes.OrderBy(scene => scene.CardId))
            {
                scene.CardId = ++nextCard;
                scene.Id = ids[scene.Id];
                scene.DefaultNext = Follow(scene.DefaultNext);
                foreach (var choice in scene.Choices) choice.Next = Follow(choice.Next);
                foreach (var tier in scene.DiceCheck?.Tiers ?? []) tier.Next = Follow(tier.Next);
                foreach (var attachment in scene.MediaAttachments) attachment.SourcePath = Resolve(attachment.SourcePath);
                document.Project.Scenes.Add(scene);
            }

            // A parameter whose id the book already has is skipped, so the existing definition
            // wins.
            foreach (var parameter in imported.Parameters.Where(parameter => document.Parameters.All(existing => existing.Id != parameter.Id)))
            {
                document.Parameters.Add(parameter);
            }

            // Every imported media is appended, with its path resolved as above.
            foreach (var media in imported.Medias)
            {
                media.SourcePath = Resolve(media.SourcePath);
                document.Medias.Add(media);
            }
        });
        // The count is taken from the imported project, including scenes that were renamed.
        ActiveHint = $"取り込みました: {imported.Scenes.Count} シーン ({folder})";
    }

    private async Task LaunchTestRunAsync()
    {
        if (ActiveDocument is not { } document) return;
        // The question is asked only when there are unsaved changes and a Confirm handler is set;
        // otherwise the run starts at once.
        if (document.IsDirty && Confirm is not null)
        {
            var question = new ConfirmDialogViewModel("未保存の変更があります。保存してからテスト走行しますか？", "保存して走行", "保存せずに走行", "キャンセル");
            await Confirm(question);
            // Confirmed saves first and Secondary runs without saving; Cancelled, or None from a
            // dialog closed without a choice, stops here.
            if (question.Result == ConfirmResult.Confirmed) await SaveBookAsync();
            else if (question.Result != ConfirmResult.Secondary)
            {
                ActiveHint = "テスト走行を取り消しました";
                return;
            }
        }

        // Playback starts from the project's TitleScene, which may be null.
        StartPlayback(document.Project.TitleScene);
        ActiveHint = $"テスト走行中: {PlaybackState}";
    }

    private void RefreshStoryFolder()
    {
        var project = ActiveDocument?.Project;
        var scenes = project?.Scenes.OrderBy(scene => scene.CardId).ToList() ?? [];
        // The set of MediaIds named by any page content, used to find media and sounds that no
        // page uses.
        var used = project?.Pages.SelectMany(page => page.Contents).Select(content => content.MediaId).ToHashSet() ?? [];
        StoryInfoText = $"{StoryFolder ?? "(未選択)"} / {(string.IsNullOrWhiteSpace(StorySubfolder) ? "sub0" : StorySubfolder)} | {ActiveDocument?.Title} | {scenes.Count} シーン";
        ValidationSummary = $"エラー {Diagnostics.Count(issue => issue.Severity == ValidationSeverity.Error)} / 警告 {Diagnostics.Count(issue => issue.Severity == ValidationSeverity.Warning)}";
        InteriorCount = (project?.Medias.Count ?? 0) + (project?.Sounds.Count ?? 0);
        // Media and sounds are counted together: with 3 medias and 1 sound, and pages naming two
        // of the medias, this gives 2.
        DetachedCount = (project?.Medias.Count(media => !used.Contains(media.Id)) ?? 0) + (project?.Sounds.Count(sound => !used.Contains(sound.Id)) ?? 0);
        // An id that matches no scene is shown as-is instead of as a card number.
        string CardOf(string id) => scenes.FirstOrDefault(scene => scene.Id == id)?.CardId.ToString() ?? id;
        // Each line reads like "3. Cave → 4, 7", listing the cards that scene links to.
        MapEntries = scenes.Select(scene => new LabelItem($"{scene.CardId}. {scene.AuthorTitle} → {string.Join(", ", scene.Links().Select(link => CardOf(link.ToSceneId)))}")).ToList();
        StepScenes = scenes;
        MessageLines = scenes.Select(scene => $"{scene.CardId}. {scene.Body}").ToList();
        // For each scene in card order, the lines list on-enter, on-exit, choice and dice-tier
        // effects, labelled by their source.
        EventEntries = scenes.SelectMany(scene => scene.OnEnter.Select(effect => ("入場", effect))
                .Concat(scene.OnExit.Select(effect => ("退場", effect)))
                .Concat(scene.Choices.SelectMany(choice => choice.Effects.Select(effect => (choice.Label, effect))))
                .Concat(scene.DiceCheck?.Tiers.SelectMany(tier => tier.Effects.Select(effect => (tier.Id, effect))) ?? [])
                .Select(entry => new LabelItem($"{scene.CardId}. {entry.Item1}: {entry.effect.Target} {entry.effect.Kind} {entry.effect.Value}")))
            .ToList();
        // Only sounds whose Kind is exactly "bgm" are listed; the comparison is case-sensitive.
        BgmEntries = project?.Sounds.Where(sound => sound.Kind == "bgm").Select(sound => new LabelItem($"{sound.Id}: {sound.SourcePath}")).ToList() ?? [];
        // These properties have plain private setters, so their change notifications are raised
        // here in one batch.
        foreach (var name in new[] { nameof(StoryInfoText), nameof(ValidationSummary), nameof(InteriorCount), nameof(DetachedCount), nameof(MapEntries), nameof(StepScenes), nameof(MessageLines), nameof(EventEntries), nameof(BgmEntries) })
        {
            OnPropertyChanged(name);
        }
    }
}
