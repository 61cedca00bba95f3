using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GameBookMaker.Authoring.ViewModels;
using GameBookMaker.Authoring.Views;
using GameBookMaker.Core.Samples;

namespace GameBookMaker.Authoring;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel(SampleProjectFactory.Create()) };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
