using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using GameBookMaker.Authoring;

[assembly: AvaloniaTestApplication(typeof(GameBookMaker.Tests.TestApp))]

namespace GameBookMaker.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Keeps what Avalonia logs about bindings, so that a test can fail on a binding error;
/// a null on the way of a path (nothing selected yet) is not one.</summary>
public sealed class BindingErrorSink : ILogSink
{
    public List<string> Errors { get; } = new();

    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (IsEnabled(level, area) && !propertyValues.Any(value => value is "Value is null.")) Errors.Add($"{source}: {messageTemplate} {string.Join(" | ", propertyValues)}");
    }
}
