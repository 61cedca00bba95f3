using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GameBookMaker.Core.Models;

/// <summary>An image of the book; its thumbnail fields follow the layout that the window gives it.</summary>
public sealed class MediaResource : INotifyPropertyChanged
{
    private double _displayWidth = 100;
    private double _displayHeight = 100;
    private double _previewLeft;
    private double _previewTop;
    private object? _thumb;

    public event PropertyChangedEventHandler? PropertyChanged;

    [Category("Basic"), DisplayName("ID")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    [Category("Basic"), DisplayName("種類")]
    public string Kind { get; set; } = "image";

    [Category("MediaSettings"), DisplayName("ファイル")]
    public string SourcePath { get; set; } = "";

    [Category("MediaSettings"), DisplayName("キャプション")]
    public string Caption { get; set; } = "";

    [Category("MediaSettings"), DisplayName("幅"), ReadOnly(true)]
    public int PixelWidth { get; set; }

    [Category("MediaSettings"), DisplayName("高さ"), ReadOnly(true)]
    public int PixelHeight { get; set; }

    public bool Autoplay { get; set; }

    public bool Loop { get; set; }

    [JsonIgnore]
    public string ThumbText => Path.GetFileName(SourcePath);

    [JsonIgnore]
    public string Label => $"{PixelWidth}x{PixelHeight}";

    /// <summary>The loaded image, set by the window.</summary>
    [JsonIgnore]
    public object? Thumb { get => _thumb; set => Set(ref _thumb, value); }

    [JsonIgnore]
    public object? Source => Thumb;

    [JsonIgnore]
    public double DisplayWidth { get => _displayWidth; set => Set(ref _displayWidth, value); }

    [JsonIgnore]
    public double DisplayHeight { get => _displayHeight; set => Set(ref _displayHeight, value); }

    [JsonIgnore]
    public double PreviewLeft { get => _previewLeft; set => Set(ref _previewLeft, value); }

    [JsonIgnore]
    public double PreviewTop { get => _previewTop; set => Set(ref _previewTop, value); }

    /// <summary>Fits the image into a square frame of the given size, centred.</summary>
    public void LayOut(double frame)
    {
        var scale = PixelWidth <= 0 || PixelHeight <= 0 ? 1 : Math.Min(frame / PixelWidth, frame / PixelHeight);
        DisplayWidth = PixelWidth <= 0 ? frame : PixelWidth * scale;
        DisplayHeight = PixelHeight <= 0 ? frame : PixelHeight * scale;
        PreviewLeft = (frame - DisplayWidth) / 2;
        PreviewTop = (frame - DisplayHeight) / 2;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name == nameof(Thumb)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source)));
    }
}

/// <summary>An SE ("sound") or BGM ("bgm") of the book.</summary>
public sealed class SoundResource
{
    [Category("Basic"), DisplayName("ID")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    [Category("Basic"), DisplayName("種類"), ReadOnly(true)]
    public string Kind { get; set; } = "sound";

    [Category("MediaSettings"), DisplayName("ファイル")]
    public string SourcePath { get; set; } = "";

    [Category("MediaSettings"), DisplayName("音量")]
    public int Volume { get; set; } = 100;

    [Category("MediaSettings"), DisplayName("ループ")]
    public bool Loop { get; set; }

    /// <summary>The property panel groups that edit a sound.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> PropertyGroups { get; } = new[] { "Basic", "MediaSettings" };
}
