/*
 * Holds an open book's project together with an undo and redo history made of whole-project JSON
 * snapshots. BeginEdit captures the state before a change. CommitEdit pushes that snapshot onto
 * the undo stack only if the serialized project now differs, and it then clears redo and marks the
 * book dirty. Change wraps both calls around an action. Undo and Redo trade the current state for
 * the top of the other stack and put the deserialized project in place through Replace.
 */
using System.Collections.ObjectModel;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Serialization;

namespace GameBookMaker.Authoring.ViewModels;

/// <summary>An open book: its project, its file, and its one change history (undo, redo, dirty mark).</summary>
public sealed class BookDocument : ViewModelBase
{
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();
    /// <summary>
    /// The snapshot taken by BeginEdit, null while no edit is open. The ??= there means nested
    /// BeginEdit calls keep the outermost snapshot.
    /// </summary>
    private string? _pending;
    private bool _isDirty;
    private int _changeCount;

    public BookDocument(GameBookProject project, string? filePath = null)
    {
        Project = project;
        FilePath = filePath;
    }

    public event EventHandler? ProjectReplaced;

    /// <summary>
    /// The first 8 hex characters of a new GUID, different for each instance.
    /// </summary>
    public string BookId { get; } = Guid.NewGuid().ToString("N")[..8];

    public GameBookProject Project { get; private set; }

    public string? FilePath { get; set; }

    public string Title => string.IsNullOrWhiteSpace(Project.Meta.Title) ? BookId : Project.Meta.Title;

    public ObservableCollection<Page> Pages => Project.Pages;

    public ObservableCollection<GameParameter> Parameters => Project.Parameters;

    public ObservableCollection<MediaResource> Medias => Project.Medias;

    public ObservableCollection<SoundResource> Sounds => Project.Sounds;

    public bool IsDirty { get => _isDirty; set => SetField(ref _isDirty, value); }

    /// <summary>How many changes the history holds.</summary>
    public int ChangeCount { get => _changeCount; private set => SetField(ref _changeCount, value); }

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>Opens one change; the matching CommitEdit records it if the book changed.</summary>
    public void BeginEdit() => _pending ??= ProjectJsonSerializer.Serialize(Project);

    public void CommitEdit()
    {
        if (_pending is null) return;
        // States are compared as text, so an edit that ends with identical JSON records nothing.
        if (_pending != ProjectJsonSerializer.Serialize(Project))
        {
            _undo.Push(_pending);
            _redo.Clear();
            ChangeCount = _undo.Count;
            IsDirty = true;
        }

        _pending = null;
    }

    public void Change(Action change)
    {
        BeginEdit();
        change();
        CommitEdit();
    }

    public bool Undo() => Step(_undo, _redo);

    public bool Redo() => Step(_redo, _undo);

    private bool Step(Stack<string> from, Stack<string> to)
    {
        if (from.Count == 0) return false;
        // The current state goes onto the other stack before the replacement, so the step can be
        // reversed. For example, with undo [A] and current B, Undo pushes B onto redo and loads A.
        to.Push(ProjectJsonSerializer.Serialize(Project));
        Replace(ProjectJsonSerializer.Deserialize(from.Pop()));
        ChangeCount = _undo.Count;
        // The book is marked dirty even when the step brings back the saved state.
        IsDirty = true;
        return true;
    }

    /// <summary>Puts another project in place of this one (undo, redo, reading story.json).</summary>
    public void Replace(GameBookProject project)
    {
        Project = project;
        // An empty property name tells listeners that all properties changed, since Pages,
        // Parameters, Medias and Sounds now come from the new project.
        OnPropertyChanged(string.Empty);
        ProjectReplaced?.Invoke(this, EventArgs.Empty);
    }
}
