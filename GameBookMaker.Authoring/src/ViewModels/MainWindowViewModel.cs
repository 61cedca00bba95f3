using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Serialization;

namespace GameBookMaker.Authoring.ViewModels;

/// <summary>The main window's view model: the open books, and the page editor's state and commands.
/// The other tabs' parts stand in the partial files beside this one.</summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private BookDocument? _activeDocument;
    private string _queryText = "";
    private FragmentSearchResult? _selectedFragment;
    private Page? _selectedPage;
    private int? _selectedPageContentIndex;
    private PageContentPart _selectedPageContentPart;
    private bool _showPropertyPanel;
    private object? _propertyTarget;
    private int _pageIndex;
    private GameParameter? _selectedParameter;
    private IReadOnlyList<PageContentViewItem> _selectedPageContents = [];

    public MainWindowViewModel(GameBookProject? project = null)
    {
        if (project is not null) OpenDocument(new BookDocument(project));
        RequestSaveProject = SaveAllAsync;
        NewFragmentCommand = new RelayCommand(_ => NewFragment());
        AddFileCommand = RelayCommand.From(AddFragmentFromFileAsync);
        NewParameterCommand = new RelayCommand(_ => NewParameter());
        RemoveParameterCommand = new RelayCommand(parameter => RemoveParameter(parameter as GameParameter));
        SaveBookCommand = RelayCommand.From(() => SaveBookAsync());
        ManageBooksCommand = RelayCommand.From(OpenBookFileAsync);
        ShowMediaPropertyCommand = new RelayCommand(_ => ShowMediaProperty());
        PageContentUpCommand = new RelayCommand(_ => MoveSelectedContent(-1));
        PageContentDownCommand = new RelayCommand(_ => MoveSelectedContent(1));
        PageContentInsertMotionCommand = new RelayCommand(_ => InsertContent(new PageContent { Command = "Motion" }));
        PageContentInsertBgmSeCommand = new RelayCommand(_ => InsertContent(new PageContent { Command = "Sound" }));
        PageContentInsertMsgCommand = new RelayCommand(_ => InsertContent(new PageContent { Type = PageContentType.Dialogue, Command = "Message", Dialogue = "" }));
        PageContentInsertChoiceCommand = new RelayCommand(_ => InsertContent(new PageContent { Type = PageContentType.Choice, Command = "{", Caption = "選択肢" }));
        PageContentDeleteCommand = new RelayCommand(_ => DeleteSelectedContent());
        SortFilenameCommand = new RelayCommand(_ => SortMedias(media => Path.GetFileName(media.SourcePath)));
        SortResoCommand = new RelayCommand(_ => SortMedias(media => (double)media.PixelWidth * media.PixelHeight));
        SortRatioCommand = new RelayCommand(_ => SortMedias(media => media.PixelHeight == 0 ? 0 : (double)media.PixelWidth / media.PixelHeight));
        ReLayoutCommand = new RelayCommand(_ => ReLayout());
        RemoveMediaCommand = new RelayCommand(RemoveMedia);
        InitializeStoryFolder();
        InitializeStoryGraph();
        InitializeDevTool();
        Refresh();
    }

    // The window hands these in; tests give their own answers.
    public Func<string, Task<string?>>? PickFolder { get; set; }

    public Func<string, bool, Task<IReadOnlyList<string>>>? PickFiles { get; set; }

    public Func<string, string, Task<string?>>? PickSaveFile { get; set; }

    public Func<ConfirmDialogViewModel, Task>? Confirm { get; set; }

    /// <summary>Saves every book with unsaved changes (the close question's "save and close").</summary>
    public Func<Task>? RequestSaveProject { get; set; }

    public ObservableCollection<BookDocument> OpenDocuments { get; } = new();

    public BookDocument? ActiveDocument
    {
        get => _activeDocument;
        set
        {
            if (!SetField(ref _activeDocument, value)) return;
            SelectedPage = value?.Pages.FirstOrDefault();
            SelectedScene = value?.Project.TitleScene;
            StopPlayback();
            Refresh();
        }
    }

    public Dictionary<string, string> BookFileMap { get; } = new();

    public ObservableCollection<FragmentSearchResult> SearchResults { get; } = new();

    public IEnumerable<FragmentListItem> FragmentItems => SearchResults.Select(result =>
        new FragmentListItem(result, result.Label, BookFileMap.GetValueOrDefault(result.BookId, result.BookId)));

    public string QueryText
    {
        get => _queryText;
        set
        {
            if (SetField(ref _queryText, value)) RunSearch();
        }
    }

    public FragmentSearchResult? SelectedFragment { get => _selectedFragment; private set => SetField(ref _selectedFragment, value); }

    public Page? SelectedPage
    {
        get => _selectedPage;
        set
        {
            SetField(ref _selectedPage, value);
            SelectedPageContentIndex = null;
            PropertyTarget = value;
            RefreshPageContents();
        }
    }

    public IReadOnlyList<PageContentViewItem> SelectedPageContents { get => _selectedPageContents; private set => SetField(ref _selectedPageContents, value); }

    public int? SelectedPageContentIndex
    {
        get => _selectedPageContentIndex;
        set
        {
            SetField(ref _selectedPageContentIndex, value);
            if (value is { } index && SelectedPage is { } page && index >= 0 && index < page.Contents.Count)
            {
                PropertyTarget = page.Contents[index];
            }
        }
    }

    public PageContentPart SelectedPageContentPart { get => _selectedPageContentPart; set => SetField(ref _selectedPageContentPart, value); }

    public bool ShowPropertyPanel { get => _showPropertyPanel; set => SetField(ref _showPropertyPanel, value); }

    /// <summary>What the property panel edits: the selected content, parameter, media or page.</summary>
    public object? PropertyTarget
    {
        get => _propertyTarget;
        set
        {
            SetField(ref _propertyTarget, value);
            OnPropertyChanged(nameof(ImageFileName));
        }
    }

    public int PageIndex { get => _pageIndex; set => SetField(ref _pageIndex, value); }

    public GameParameter? SelectedParameter { get => _selectedParameter; private set => SetField(ref _selectedParameter, value); }

    public FocusArea FocusArea { get; set; }

    public Window? HelpWindow { get; private set; }

    public string WindowTitle => ActiveDocument is null
        ? "GameBookMaker Authoring"
        : $"GameBookMaker Authoring - {ActiveDocument.Title}{(ActiveDocument.IsDirty ? " *" : "")}";

    public bool HasUnsavedChanges => OpenDocuments.Any(document => document.IsDirty);

    public IEnumerable<ParameterListItem> ParameterItems => ActiveDocument?.Parameters.Select(parameter => new ParameterListItem(parameter)) ?? [];

    public IEnumerable<MediaViewItem> MediaViewItems => ActiveDocument?.Medias.Select(media => new MediaViewItem(media, ActiveDocument)) ?? [];

    public string ImageFileName => PropertyTarget is MediaResource media
        ? Path.GetFileName(media.SourcePath)
        : $"{ActiveDocument?.Medias.Count ?? 0} 画像";

    /// <summary>The images' size on disk.</summary>
    public string Memory => $"{(ActiveDocument?.Medias.Where(media => File.Exists(media.SourcePath)).Sum(media => new FileInfo(media.SourcePath).Length) ?? 0) / 1024.0:0.#} KB";

    public ICommand NewFragmentCommand { get; }
    public ICommand AddFileCommand { get; }
    public ICommand NewParameterCommand { get; }
    public ICommand RemoveParameterCommand { get; }
    public ICommand SaveBookCommand { get; }
    public ICommand ManageBooksCommand { get; }
    public ICommand ShowMediaPropertyCommand { get; }
    public ICommand PageContentUpCommand { get; }
    public ICommand PageContentDownCommand { get; }
    public ICommand PageContentInsertMotionCommand { get; }
    public ICommand PageContentInsertBgmSeCommand { get; }
    public ICommand PageContentInsertMsgCommand { get; }
    public ICommand PageContentInsertChoiceCommand { get; }
    public ICommand PageContentDeleteCommand { get; }
    public ICommand SortFilenameCommand { get; }
    public ICommand SortResoCommand { get; }
    public ICommand SortRatioCommand { get; }
    public ICommand ReLayoutCommand { get; }
    public ICommand RemoveMediaCommand { get; }

    public void OpenDocument(BookDocument document)
    {
        OpenDocuments.Add(document);
        foreach (var media in document.Medias) LoadThumb(media);
        document.PropertyChanged += (_, _) => { if (document == ActiveDocument) OnPropertyChanged(nameof(WindowTitle)); };
        document.ProjectReplaced += (_, _) =>
        {
            foreach (var media in document.Medias) LoadThumb(media);
            if (document != ActiveDocument) return;
            SelectedPage = document.Pages.FirstOrDefault(page => page.Id == SelectedPage?.Id) ?? document.Pages.FirstOrDefault();
            SelectedScene = document.Project.Scenes.FirstOrDefault(scene => scene.Id == SelectedScene?.Id);
            Refresh();
        };
        ActiveDocument = document;
    }

    /// <summary>Runs one change of the active book through its history, then shows it everywhere.</summary>
    public void Change(Action change)
    {
        if (ActiveDocument is null) return;
        ActiveDocument.Change(change);
        Refresh();
    }

    public void NotifyEditSessionStarted() => ActiveDocument?.BeginEdit();

    public void CommitEditSession()
    {
        ActiveDocument?.CommitEdit();
        Refresh();
    }

    public void RefreshOpenDocumentLabels()
    {
        BookFileMap.Clear();
        foreach (var document in OpenDocuments)
        {
            BookFileMap[document.BookId] = document.FilePath is null ? document.Title : Path.GetFileName(document.FilePath);
        }
    }

    private void RunSearch()
    {
        RefreshOpenDocumentLabels();
        SearchResults.Clear();
        foreach (var document in OpenDocuments)
        {
            foreach (var page in document.Pages.Where(page => Matches(page, QueryText)))
            {
                SearchResults.Add(new FragmentSearchResult(document.BookId, page.Id, page.Label));
            }
        }

        OnPropertyChanged(nameof(FragmentItems));
    }

    private static bool Matches(Page page, string query) =>
        string.IsNullOrWhiteSpace(query) ||
        new[] { page.Label, page.Dialogue, page.Caption }
            .Concat(page.Contents.SelectMany(content => new[] { content.Dialogue, content.Caption }))
            .Any(text => text?.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    public void SelectFragment(FragmentSearchResult fragment)
    {
        var document = OpenDocuments.FirstOrDefault(candidate => candidate.BookId == fragment.BookId);
        if (document is null) return;
        ActiveDocument = document;
        SelectedPage = document.Pages.FirstOrDefault(page => page.Id == fragment.FragmentId);
        SelectedFragment = fragment;
    }

    public void SelectParameter(GameParameter parameter)
    {
        SelectedParameter = parameter;
        PropertyTarget = parameter;
    }

    public void SetHelpWindow(Window window) => HelpWindow = window;

    public void NewProject() => OpenDocument(new BookDocument(new GameBookProject { Meta = { Title = $"Book {OpenDocuments.Count + 1}" } }));

    private void NewFragment() => AddPage(new Page { Label = $"Fragment {(ActiveDocument?.Pages.Count ?? 0) + 1}" });

    private void AddPage(Page page)
    {
        Change(() => ActiveDocument!.Pages.Add(page));
        SelectedPage = page;
    }

    private async Task AddFragmentFromFileAsync()
    {
        if (ActiveDocument is null || PickFiles is null) return;
        foreach (var path in await PickFiles("テキストからフラグメントを追加", false))
        {
            var page = new Page { Label = Path.GetFileNameWithoutExtension(path) };
            foreach (var line in File.ReadLines(path).Where(line => !string.IsNullOrWhiteSpace(line)))
            {
                page.Contents.Add(new PageContent { Type = PageContentType.Dialogue, Command = "Message", Dialogue = line.Trim() });
            }

            AddPage(page);
        }
    }

    private void NewParameter()
    {
        if (ActiveDocument is null) return;
        var number = ActiveDocument.Parameters.Count + 1;
        while (ActiveDocument.Parameters.Any(parameter => parameter.Id == $"param{number}")) number++;
        var added = new GameParameter { Id = $"param{number}", DisplayName = $"パラメータ{number}", Max = 100 };
        Change(() => ActiveDocument.Parameters.Add(added));
        SelectParameter(added);
    }

    private void RemoveParameter(GameParameter? parameter)
    {
        if (parameter is null || ActiveDocument is null) return;
        Change(() => ActiveDocument.Parameters.Remove(parameter));
        if (SelectedParameter == parameter) SelectedParameter = null;
    }

    public async Task SaveBookAsync(BookDocument? document = null)
    {
        document ??= ActiveDocument;
        if (document is null) return;
        document.FilePath ??= PickSaveFile is null ? null : await PickSaveFile("ブックを保存", $"{document.Title}.json");
        if (document.FilePath is null) return;
        ProjectJsonSerializer.Save(document.Project, document.FilePath);
        document.IsDirty = false;
        ActiveHint = $"保存しました: {document.FilePath}";
        Refresh();
    }

    private async Task SaveAllAsync()
    {
        foreach (var document in OpenDocuments.Where(document => document.IsDirty).ToList())
        {
            await SaveBookAsync(document);
        }
    }

    private async Task OpenBookFileAsync()
    {
        if (PickFiles is null) return;
        foreach (var path in await PickFiles("ブックを開く", false))
        {
            OpenDocument(new BookDocument(ProjectJsonSerializer.Load(path), path));
        }
    }

    /// <summary>Closes the active book, asking first when it has unsaved changes.</summary>
    public async Task CloseActiveDocumentAsync()
    {
        var document = ActiveDocument;
        if (document is null) return;
        if (document.IsDirty && Confirm is not null)
        {
            var question = new ConfirmDialogViewModel("未保存の変更があります。保存してから閉じますか？", "保存して閉じる", "保存せずに閉じる", "キャンセル");
            await Confirm(question);
            if (question.Result == ConfirmResult.Confirmed) await SaveBookAsync();
            else if (question.Result != ConfirmResult.Secondary) return;
            if (question.Result == ConfirmResult.Confirmed && document.IsDirty) return;
        }

        OpenDocuments.Remove(document);
        ActiveDocument = OpenDocuments.LastOrDefault();
    }

    public void DiscardUnsavedChanges()
    {
        foreach (var document in OpenDocuments) document.IsDirty = false;
    }

    private void RefreshPageContents()
    {
        var page = SelectedPage;
        var number = page is null || ActiveDocument is null ? 0 : ActiveDocument.Pages.IndexOf(page) + 1;
        SelectedPageContents = page is null || ActiveDocument is null
            ? []
            : page.Contents.Select((content, index) => new PageContentViewItem(content, index, number, ActiveDocument)).ToList();
    }

    private void InsertContent(PageContent content)
    {
        if (SelectedPage is not { } page) return;
        var at = SelectedPageContentIndex is { } index && index >= 0 ? Math.Min(index + 1, page.Contents.Count) : page.Contents.Count;
        Change(() => page.Contents.Insert(at, content));
        SelectedPageContentIndex = at;
    }

    private void MoveSelectedContent(int offset)
    {
        if (SelectedPageContentIndex is { } index) MoveContent(index, index + offset);
    }

    /// <summary>Moves a content of the selected page to another place (the context menu and drag and drop).</summary>
    public void MoveContent(int from, int to)
    {
        if (SelectedPage is not { } page || from < 0 || from >= page.Contents.Count || to < 0 || to >= page.Contents.Count || from == to) return;
        Change(() => page.Contents.Move(from, to));
        SelectedPageContentIndex = to;
    }

    private void DeleteSelectedContent()
    {
        if (SelectedPage is not { } page || SelectedPageContentIndex is not { } index || index < 0 || index >= page.Contents.Count) return;
        Change(() => page.Contents.RemoveAt(index));
        SelectedPageContentIndex = null;
        PropertyTarget = page;
    }

    private void ShowMediaProperty()
    {
        if (SelectedPage is { } page && SelectedPageContentIndex is { } index && index >= 0 && index < page.Contents.Count)
        {
            var content = page.Contents[index];
            PropertyTarget = ActiveDocument?.Medias.FirstOrDefault(media => media.Id == content.MediaId) ?? (object)content;
            ShowPropertyPanel = true;
        }
    }

    public async Task AddMediasAsync()
    {
        if (ActiveDocument is null || PickFiles is null) return;
        var paths = await PickFiles("画像を追加", true);
        var medias = paths.Select(path => new MediaResource { SourcePath = path }).ToList();
        medias.ForEach(LoadThumb);
        Change(() => medias.ForEach(ActiveDocument.Medias.Add));
    }

    /// <summary>Loads the image's thumbnail and pixel size; a missing or unreadable file keeps none.</summary>
    private static void LoadThumb(MediaResource media)
    {
        try
        {
            if (media.Thumb is null && File.Exists(media.SourcePath))
            {
                var bitmap = new Bitmap(media.SourcePath);
                media.PixelWidth = bitmap.PixelSize.Width;
                media.PixelHeight = bitmap.PixelSize.Height;
                media.Thumb = bitmap;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidOperationException or NullReferenceException)
        {
            media.Thumb = null;
        }

        media.LayOut(100);
    }

    private void SortMedias<T>(Func<MediaResource, T> key)
    {
        if (ActiveDocument is not { } document) return;
        Change(() =>
        {
            var sorted = document.Medias.OrderBy(key).ToList();
            for (var i = 0; i < sorted.Count; i++) document.Medias.Move(document.Medias.IndexOf(sorted[i]), i);
        });
    }

    private void ReLayout()
    {
        foreach (var media in ActiveDocument?.Medias ?? []) media.LayOut(100);
    }

    private void RemoveMedia(object? item)
    {
        switch (item)
        {
            case MediaViewItem view:
                Change(() => view.Document.Medias.Remove(view.Model));
                break;
            case MediaResource media:
                Change(() => ActiveDocument!.Medias.Remove(media));
                break;
            case MediaAttachment attachment when SelectedScene is { } scene:
                Change(() => scene.MediaAttachments.Remove(attachment));
                break;
        }
    }

    public void AddSound(string kind) =>
        Change(() => ActiveDocument!.Sounds.Add(new SoundResource { Kind = kind, Id = $"{kind}{ActiveDocument.Sounds.Count + 1}" }));

    public async Task SetSoundFileAsync(SoundResource sound)
    {
        if (ActiveDocument is not { } document || PickFiles is null) return;
        var path = (await PickFiles("音声ファイルを選択", false)).FirstOrDefault();
        if (path is null) return;
        Change(() =>
        {
            sound.SourcePath = path;
            var index = document.Sounds.IndexOf(sound);
            if (index >= 0) document.Sounds[index] = sound;
        });
    }

    /// <summary>Shows the active book everywhere after a change.</summary>
    public void Refresh()
    {
        RunSearch();
        RefreshPageContents();
        RefreshStoryGraph();
        RefreshStoryFolder();
        RefreshDevTool();
        foreach (var name in new[] { nameof(WindowTitle), nameof(ParameterItems), nameof(MediaViewItems), nameof(ImageFileName), nameof(Memory) })
        {
            OnPropertyChanged(name);
        }
    }
}
