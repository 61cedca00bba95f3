/*
 * Saves and loads a GameBookProject as indented JSON through one shared options instance, so Load
 * reads what Save writes.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Serialization;

public static class ProjectJsonSerializer
{
    /// <summary>
    /// All Unicode ranges keep Japanese text unescaped; enums are written as names, and property
    /// names match case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static void Save(GameBookProject project, string path)
    {
        var directory = System.IO.Path.GetDirectoryName(path);
        // A bare file name has an empty directory part, so CreateDirectory is skipped.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        System.IO.File.WriteAllText(path, Serialize(project));
    }

    public static GameBookProject Load(string path) => Deserialize(System.IO.File.ReadAllText(path));

    public static string Serialize(GameBookProject project) => JsonSerializer.Serialize(project, Options);

    public static GameBookProject Deserialize(string json) =>
        JsonSerializer.Deserialize<GameBookProject>(json, Options) ?? new();
}
