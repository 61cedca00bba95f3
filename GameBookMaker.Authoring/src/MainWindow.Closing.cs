/*
 * Stops a close while the view model has unsaved changes, asks whether to save, discard or cancel,
 * and closes again only after a save that clears the changes or after a discard.
 */
using Avalonia.Controls;
using GameBookMaker.Authoring.ViewModels;

namespace GameBookMaker.Authoring.Views;

public partial class MainWindow : Window
{
    private async void OnClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;
        if (!vm.HasUnsavedChanges) return;

        // The close is cancelled before any await, because the decision only arrives after the
        // dialog returns.
        e.Cancel = true;
        var host = TopLevel.GetTopLevel(this) as Window;
        if (host is null)
        {
            vm.DiscardUnsavedChanges();
            // Unhooking first lets the next Close pass through without this check firing again.
            Closing -= OnClosing;
            Close();
            return;
        }

        var confirmVm = new ConfirmDialogViewModel(
            "未保存の変更があります。保存してから閉じますか？",
            confirmButtonText: "保存して閉じる",
            secondaryButtonText: "保存せずに閉じる",
            cancelButtonText: "キャンセル");
        var dialog = new Dialogs.ConfirmDialog(confirmVm);
        await dialog.ShowDialog(host);

        if (confirmVm.Result == ConfirmResult.Confirmed)
        {
            await (vm.RequestSaveProject?.Invoke() ?? Task.CompletedTask);
            // If changes remain after saving, the window stays open.
            if (vm.HasUnsavedChanges) return;
            Closing -= OnClosing;
            Close();
        }
        else if (confirmVm.Result == ConfirmResult.Secondary)
        {
            vm.DiscardUnsavedChanges();
            Closing -= OnClosing;
            Close();
        }
    }
}
