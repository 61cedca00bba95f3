using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GameBookMaker.Authoring.ViewModels;

namespace GameBookMaker.Authoring.Views.Dialogs;

/// <summary>Asks a question with up to three answers and keeps the one chosen in the view model's Result.</summary>
public sealed class ConfirmDialog : Window
{
    public ConfirmDialog() : this(new ConfirmDialogViewModel(""))
    {
    }

    public ConfirmDialog(ConfirmDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Title = "確認";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (text, result) in new[]
                 {
                     (viewModel.ConfirmButtonText, ConfirmResult.Confirmed),
                     (viewModel.SecondaryButtonText, ConfirmResult.Secondary),
                     (viewModel.CancelButtonText, ConfirmResult.Cancelled)
                 }.Where(answer => !string.IsNullOrEmpty(answer.Item1)))
        {
            var button = new Button { Content = text };
            button.Click += (_, _) =>
            {
                viewModel.Result = result;
                Close();
            };
            buttons.Children.Add(button);
        }

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children = { new TextBlock { Text = viewModel.Message, MaxWidth = 420, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, buttons }
        };
    }
}
