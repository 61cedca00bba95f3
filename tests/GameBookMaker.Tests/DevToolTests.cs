/*
 * Checks two authoring tools through the main window's view model. The first is the page
 * animation, which writes a video beside the saved book. The second is the dice corrections
 * editor, driven in a headless Avalonia window so that field edits reach the book's undo history.
 * A final theory tests the comparison a correction makes against a fixed value of 10. Each test
 * instance gets its own temporary folder, which is removed with its contents on dispose.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Authoring.Views;
using GameBookMaker.Core.Diagnostics;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Samples;

namespace GameBookMaker.Tests;

public sealed class DevToolTests : IDisposable
{
    /// <summary>
    /// xUnit builds the class anew for each test, so every test gets a fresh folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("gbm-dev-");

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public async Task Sources_follow_the_pages_and_the_animation_is_written_beside_the_book()
    {
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        vm.GenerateAnimationCommand.Execute(null);
        // The command starts its work without waiting for it, so the test awaits AnimationTask
        // before reading the status. The sample book has no pages yet, so the status is the
        // no-pages message.
        await vm.AnimationTask!;
        Assert.Equal("ページがないため動画を作れません。", vm.AnimationStatus);

        // The video path follows the book's path: book.json here leads to book.mp4 in the same
        // folder.
        vm.ActiveDocument!.FilePath = Path.Combine(_folder.FullName, "book.json");
        // Pages added inside Change are recorded as one edit. The sources list is rebuilt from the
        // pages, numbered from 1 and followed by each page's label.
        vm.Change(() =>
        {
            vm.ActiveDocument.Pages.Add(new Page { Label = "開幕", Dialogue = "雨の夜" });
            vm.ActiveDocument.Pages.Add(new Page { Label = "終幕", Caption = "おわり" });
        });
        Assert.Equal(["1. 開幕", "2. 終幕"], vm.Sources.Select(source => source.DisplayName));

        vm.GenerateAnimationCommand.Execute(null);
        await vm.AnimationTask!;
        var video = Path.Combine(_folder.FullName, "book.mp4");
        Assert.Equal($"書き出しました: {video}", vm.AnimationStatus);
        Assert.True(new FileInfo(video).Length > 0);
    }

    [AvaloniaFact]
    public void Dice_corrections_need_a_parameter_are_added_to_the_book_edited_as_changes_and_removed()
    {
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Selecting the fourth tab puts the dice correction editor into the visual tree, so its
        // fields can be found below.
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 3;

        // Without a chosen parameter, the command adds nothing and reports the problem in the
        // status.
        vm.CreateDiceCorrectionCommand.Execute(null);
        Assert.Empty(vm.DiceCorrections);
        Assert.Equal("判定するパラメータを選んでください。", vm.AnimationStatus);

        vm.DiceParameterId = "str";
        vm.CreateDiceCorrectionCommand.Execute(null);
        var correction = Assert.Single(vm.ActiveDocument!.Project.DiceCorrections);
        Assert.Equal("str", correction.ParameterId);
        Assert.True(vm.ActiveDocument.IsDirty);

        // Each field edited in the window is one change of the book's history.
        window.UpdateLayout();
        // The correction's row is the four-column grid bound to it. Child 0 is the operator text
        // box and child 2 is the roll modifier field.
        var fields = window.GetVisualDescendants().OfType<Grid>().First(grid => grid.DataContext == correction && grid.ColumnDefinitions.Count == 4).Children;
        var changes = vm.ActiveDocument.ChangeCount;
        fields[0].Focus();
        ((TextBox)fields[0]).Text = "<";
        fields[2].Focus();
        ((NumericUpDown)fields[2]).Value = 2;
        // Focusing a button elsewhere ends the pending edit of the last field, so it is recorded
        // before the count is read.
        window.GetVisualDescendants().OfType<Button>().First(button => (button.Content as string)!.StartsWith("アニメーション")).Focus();
        Assert.Equal((changes + 2, "<", 2), (vm.ActiveDocument.ChangeCount, correction.Operator, correction.RollModifier));
        // Undo takes back only the later edit: the modifier returns to 0 while the operator stays
        // "<".
        vm.Undo.Execute(null);
        Assert.Equal(("<", 0), (vm.DiceCorrections[0].Operator, vm.DiceCorrections[0].RollModifier));

        vm.RemoveDiceCorrectionCommand.Execute(vm.DiceCorrections[0]);
        Assert.Empty(vm.DiceCorrections);
    }

    [Theory]
    [InlineData(">=", 10, true)]
    [InlineData("<=", 11, true)]
    [InlineData(">", 10, false)]
    [InlineData("<", 10, false)]
    [InlineData("==", 10, true)]
    public void Correction_applies_when_its_comparison_holds(string op, int value, bool applies)
    {
        // With the value 10, ">= 10", "<= 11" and "== 10" hold, while "> 10" and "< 10" do not.
        Assert.Equal(applies, new DiceCorrection { Operator = op, Value = value }.Applies(10));
    }
}
