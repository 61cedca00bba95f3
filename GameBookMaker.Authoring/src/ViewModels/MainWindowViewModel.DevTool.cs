/*
 * Dev tool tab of the main window view model: it lists the active book's narrative sources,
 * generates an mp4 animation from them on a background task, and edits the project's dice
 * corrections. RefreshDevTool rebuilds Sources from the active document and re-announces
 * DiceCorrections. DiceCorrections reads the project's own collection, so adds and removes made
 * through Change alter the book itself. InitializeDevTool has to run before the commands are
 * bound, because they start out null.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using GameBookMaker.Core.Diagnostics;
using GameBookMaker.Core.Generation;
using GameBookMaker.Core.Narrative;

namespace GameBookMaker.Authoring.ViewModels;

/// <summary>The dev tool tab: narrative sources, the ffmpeg animation and dice corrections.</summary>
public sealed partial class MainWindowViewModel
{
    private string _animationStatus = "";
    private string? _diceParameterId;

    public ObservableCollection<NarrativeSourceViewModel> Sources { get; } = new();

    public string AnimationStatus { get => _animationStatus; set => SetField(ref _animationStatus, value); }

    public string? DiceParameterId { get => _diceParameterId; set => SetField(ref _diceParameterId, value); }

    /// <summary>
    /// With no active document each read returns a new empty collection, not one tied to any book.
    /// </summary>
    public ObservableCollection<DiceCorrection> DiceCorrections => ActiveDocument?.Project.DiceCorrections ?? [];

    /// <summary>The running animation, for whoever waits on it.</summary>
    public Task? AnimationTask { get; private set; }

    public ICommand GenerateAnimationCommand { get; private set; } = null!;
    public ICommand CreateDiceCorrectionCommand { get; private set; } = null!;
    public ICommand RemoveDiceCorrectionCommand { get; private set; } = null!;

    private void InitializeDevTool()
    {
        // The command returns at once; the generation keeps running as the task stored in
        // AnimationTask.
        GenerateAnimationCommand = new RelayCommand(_ => AnimationTask = GenerateAnimationAsync());
        CreateDiceCorrectionCommand = new RelayCommand(_ =>
        {
            // A blank parameter choice is refused with a status message, and the list is left
            // untouched.
            if (string.IsNullOrWhiteSpace(DiceParameterId))
            {
                AnimationStatus = "判定するパラメータを選んでください。";
                return;
            }

            Change(() => DiceCorrections.Add(new DiceCorrection { ParameterId = DiceParameterId }));
        });
        // The command parameter must be a DiceCorrection of this list, because it is cast without
        // a check.
        RemoveDiceCorrectionCommand = new RelayCommand(correction => Change(() => DiceCorrections.Remove((DiceCorrection)correction!)));
    }

    private async Task GenerateAnimationAsync()
    {
        if (ActiveDocument is not { } document) return;
        // Sources resolve relative to the saved book's folder; an unsaved book gives null here.
        var directory = document.FilePath is null ? null : Path.GetDirectoryName(Path.GetFullPath(document.FilePath));
        var sources = NarrativeSource.FromProject(document.Project, directory);
        // With no sources nothing is generated and no folder is asked for.
        if (sources.Count == 0)
        {
            AnimationStatus = "ページがないため動画を作れません。";
            return;
        }

        // A folder is asked for only when the book has no file; a missing picker or a cancelled
        // pick ends the method silently.
        directory ??= PickFolder is null ? null : await PickFolder("動画の書き出し先");
        if (directory is null) return;
        // "/books/quest.json" gives quest.mp4; an unsaved book falls back to its title, because
        // the file name lookup yields null for a null path.
        var output = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(document.FilePath) ?? document.Title}.mp4");
        AnimationStatus = "生成中…";
        try
        {
            // The generator runs on the thread pool, and the status then shows the value it
            // returns.
            AnimationStatus = $"書き出しました: {await Task.Run(() => AnimationGenerator.GenerateAsync(sources, output))}";
        }
        catch (Win32Exception)
        {
            // A Win32Exception is reported as ffmpeg not being installed; exception types other
            // than the two caught here end up in the task.
            AnimationStatus = "ffmpeg がインストールされていません。";
        }
        catch (InvalidOperationException exception)
        {
            AnimationStatus = $"ffmpeg のエラー: {exception.Message}";
        }
    }

    private void RefreshDevTool()
    {
        // The same directory rule as the generator uses, so the list shows what would be rendered.
        var directory = ActiveDocument?.FilePath is { } path ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;
        Sources.Clear();
        foreach (var source in ActiveDocument is null ? [] : NarrativeSource.FromProject(ActiveDocument.Project, directory))
        {
            Sources.Add(new NarrativeSourceViewModel(source));
        }

        // The collection is read from the active project, so bindings must be told to fetch it
        // again after a document change.
        OnPropertyChanged(nameof(DiceCorrections));
    }
}
