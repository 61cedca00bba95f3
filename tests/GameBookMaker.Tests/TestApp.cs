/*
 * Sets up the headless Avalonia application that the test runner starts through the assembly
 * attribute, and gives the tests two helpers. One writes a small solid-colour PNG file byte by
 * byte. The other is a log sink that collects binding warnings so a test can assert on them.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using GameBookMaker.Authoring;

[assembly: AvaloniaTestApplication(typeof(GameBookMaker.Tests.TestApp))]

namespace GameBookMaker.Tests;

public static class TestApp
{
    /// <summary>
    /// Skia stays the renderer because UseHeadlessDrawing is false, so windows really lay out and
    /// render during the tests.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Files and answers that the tests hand the program.</summary>
public static class TestFiles
{
    /// <summary>Writes a plain PNG image of the given size.</summary>
    public static string Png(string path, int width, int height)
    {
        // Each scanline is one filter byte of 0 followed by three bytes per pixel of value 200; a
        // 40×30 image gives 30 × (1 + 120) = 3630 raw bytes.
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width * 3; x++) raw.WriteByte(200);
        }

        var compressed = new MemoryStream();
        // leaveOpen keeps the target stream usable, and disposing the zlib stream at the end of
        // this statement flushes it before ToArray reads the result.
        using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(zlib);
        using var file = File.Create(path);
        file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // The length field counts only the data, while the checksum covers the type and the
            // data together.
            file.Write(BigEndian((uint)data.Length));
            file.Write(body);
            file.Write(BigEndian(Crc32(body)));
        }

        Chunk("IHDR", [.. BigEndian((uint)width), .. BigEndian((uint)height), 8, 2, 0, 0, 0]);
        Chunk("IDAT", compressed.ToArray());
        Chunk("IEND", []);
        return path;
    }

    private static uint Crc32(byte[] data)
    {
        // Runs a bitwise CRC one byte at a time with eight shift steps each, starting from all
        // ones and inverting at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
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
        // Warnings that only report a null value along a binding path are dropped, so an empty
        // selection does not fail a test.
        if (IsEnabled(level, area) && !propertyValues.Any(value => value is "Value is null.")) Errors.Add($"{source}: {messageTemplate} {string.Join(" | ", propertyValues)}");
    }
}
