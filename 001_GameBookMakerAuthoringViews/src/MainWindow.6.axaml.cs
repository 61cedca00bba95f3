/*
 * Code-behind for the main window; the constructor only loads its markup through
 * InitializeComponent.
 */
using Avalonia.Controls;
using GameBookMaker.Authoring.ViewModels;

namespace GameBookMaker.Authoring.Views;

/// <summary>
/// MainWindow.axaml のコードビハインド。
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
