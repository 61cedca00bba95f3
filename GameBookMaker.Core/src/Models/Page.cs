using System.Collections.ObjectModel;
using System.ComponentModel;

namespace GameBookMaker.Core.Models;

public enum PageContentType
{
    Normal,
    Dialogue,
    Choice
}

/// <summary>A page (fragment) of the book; [Category] names the property panel group that edits it.</summary>
public sealed class Page
{
    [Category("PageProperties"), DisplayName("ID"), ReadOnly(true)]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    [Category("PageProperties"), DisplayName("ラベル")]
    public string Label { get; set; } = "";

    public ObservableCollection<PageContent> Contents { get; set; } = new();

    /// <summary>The older single-line form of a page, read when it has no contents.</summary>
    public string? Dialogue { get; set; }

    public string? Caption { get; set; }
}

public sealed class PageContent
{
    [Category("Basic"), DisplayName("種類")]
    public PageContentType Type { get; set; }

    [Category("Basic"), DisplayName("コマンド")]
    public string Command { get; set; } = "";

    [Category("PageContent"), DisplayName("台詞")]
    public string? Dialogue { get; set; }

    [Category("PageContent"), DisplayName("ボタン")]
    public string? Caption { get; set; }

    [Category("PageContent"), DisplayName("通知")]
    public string? NotifyMessage { get; set; }

    [Category("MediaSettings"), DisplayName("メディアID")]
    public string? MediaId { get; set; }

    [Category("MotionSettings"), DisplayName("ループ")]
    public int LoopIndex { get; set; }

    [Category("MotionSettings"), DisplayName("レイヤー")]
    public int LayerIndex { get; set; }

    [Category("MediaTiming"), DisplayName("デバイス")]
    public string? DeviceType { get; set; }

    [Category("MaskSettings"), DisplayName("結果ジャンプ")]
    public string? ResultJump { get; set; }

    [Category("MaskSettings"), DisplayName("キャンセルジャンプ")]
    public string? CancelJump { get; set; }

    public ObservableCollection<Effect> ParameterChanges { get; set; } = new();
}
