/*
 * Code-behind for the main window; its constructor stands in MainWindow.3.axaml.cs.
 */
using Avalonia.Controls;
using GameBookMaker.Authoring.ViewModels;

namespace GameBookMaker.Authoring.Views;

/// <summary>
/// MainWindow.axaml のコードビハインド。
/// </summary>
public partial class MainWindow : Window
{
}
