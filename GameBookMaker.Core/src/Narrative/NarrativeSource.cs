using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Narrative;

/// <summary>One page of a book read as narrative: its number, label, text and the image it shows.</summary>
public sealed record NarrativeSource(int PageNumber, string Label, string Text, string? ImagePath)
{
    public string DisplayName => $"{PageNumber}. {Label}";

    /// <summary>One source a page, in order, from the pages' dialogue and captions.</summary>
    public static IReadOnlyList<NarrativeSource> FromProject(GameBookProject project, string? baseDirectory = null) =>
        project.Pages.Select((page, index) => new NarrativeSource(
            index + 1,
            page.Label,
            string.Join("\n", Lines(page)),
            page.Contents
                .Select(content => project.Medias.FirstOrDefault(media => media.Id == content.MediaId)?.SourcePath)
                .Select(path => string.IsNullOrWhiteSpace(path) || baseDirectory is null ? path : Path.Combine(baseDirectory, path))
                .FirstOrDefault(File.Exists)))
            .ToList();

    private static IEnumerable<string> Lines(Page page)
    {
        var texts = page.Contents.Count > 0
            ? page.Contents.SelectMany(content => new[] { content.Dialogue, content.Caption })
            : [page.Dialogue, page.Caption];
        return texts.Where(text => !string.IsNullOrWhiteSpace(text))!;
    }
}
