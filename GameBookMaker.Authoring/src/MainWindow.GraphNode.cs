/*
 * Double-tapping a graph node starts playback from the selected scene, unless the tap landed in a
 * button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using GameBookMaker.Authoring.ViewModels;

namespace GameBookMaker.Authoring.Views;

public partial class MainWindow : Window
{
    private void GraphNode_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Passing true also checks the source itself, so taps on a button or its content stay
        // unhandled.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) is null)
        {
            if (DataContext is MainWindowViewModel vm)
                vm.StartPlaybackFromSelectedScene();
            e.Handled = true;
        }
    }
}
