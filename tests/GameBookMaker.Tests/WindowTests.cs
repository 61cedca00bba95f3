using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Authoring.Views;
using GameBookMaker.Core.Samples;

namespace GameBookMaker.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void Window_opens_every_tab_on_the_sample_without_binding_errors()
    {
        var sink = new BindingErrorSink();
        Logger.Sink = sink;
        var vm = new MainWindowViewModel(SampleProjectFactory.Create());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
        for (var i = 0; i < 4; i++)
        {
            tabs.SelectedIndex = i;
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }

        Logger.Sink = null;
        Assert.Equal(4, tabs.ItemCount);
        Assert.Equal(7, window.FindControl<ItemsControl>("SceneItems")!.ItemCount);
        Assert.True(sink.Errors.Count == 0, string.Join("\n", sink.Errors.Distinct()));
        window.Close();
    }
}
