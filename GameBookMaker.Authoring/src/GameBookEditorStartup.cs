using Avalonia;
using Avalonia.Controls;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/avaloniaui", "GameBookMaker.Authoring.Views")]

namespace GameBookMaker.Authoring;

/// <summary>The program's start, and the editor's help window.</summary>
public static class GameBookEditorStartup
{
    private static Window? _helpWindow;

    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>Asks for help on a key press: true where this press opens the help window, so that the key's
    /// release must not show it again.</summary>
    public static bool RequestHelp() => _helpWindow is null;

    public static HelpWindowOptions CreateHelpWindowOptions() => new(
        "GameBookMaker ヘルプ",
        """
        ショートカット
          F1        このヘルプを開く
          Ctrl+U    選択中のコンテンツを上へ移動
          Ctrl+D    選択中のコンテンツを下へ移動

        タブ
          ページエディタ  フラグメント (ページ) を検索・作成し、コンテンツ・パラメータ・画像・SE/BGM を編集します。
          物語フォルダ    {物語フォルダ}/{サブフォルダ}/story.json の読み込み・書き込み・取り込み、テスト走行、元に戻す/やり直し。
          ストーリーグラフ シーンのグラフ、パレット、検証と修復、再生、EPUB/JSON の入出力、シーンエディタ。
          開発ツール      ナラティブソース、ffmpeg によるアニメーション動画、ダイス判定の補正。
        """,
        560, 420);

    /// <summary>Shows the help window beside anchor; while one is open, brings that one to the front instead.</summary>
    public static Window ShowHelpWindow(Window owner, Visual anchor, HelpWindowOptions options)
    {
        if (_helpWindow is not null)
        {
            _helpWindow.Activate();
            return _helpWindow;
        }

        var window = new Window
        {
            Title = options.Title,
            Width = options.Width,
            Height = options.Height,
            Content = new ScrollViewer { Content = new TextBlock { Text = options.Text, Margin = new Thickness(16), FontFamily = "monospace" } }
        };
        var topLeft = anchor.PointToScreen(default);
        window.Position = new PixelPoint(topLeft.X + 40, topLeft.Y + 40);

        window.Closed += (_, _) => _helpWindow = null;
        _helpWindow = window;
        window.Show(owner);
        return window;
    }
}

public sealed record HelpWindowOptions(string Title, string Text, double Width, double Height);
