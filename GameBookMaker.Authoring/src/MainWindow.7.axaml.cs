using Avalonia.Controls;
using GameBookMaker.Core.Diagnostics;
using GameBookMaker.Core.Generation;
using GameBookMaker.Core.Narrative;
using System.Text.Json;

namespace GameBookMaker.Authoring.Views;

public partial class MainWindow : Window
{
}
