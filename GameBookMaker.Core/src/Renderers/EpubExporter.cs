/*
 * Reads a book's scenes in card order and builds one XHTML body in which each scene is a section
 * carrying its role, ending, escaped text, images whose source files exist, and links to other
 * scenes. It then writes the EPUB archive: the uncompressed mimetype entry, the container pointing
 * at the package, the package with an image manifest, a navigation list of every scene, the
 * content document, and finally the copied image files. Attachment paths whose file is missing,
 * and links whose target scene id is unknown, are not written but returned to the caller.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Renderers;

/// <summary>Writes a book as an EPUB 3: one XHTML content document with the scenes in card order,
/// each a section whose links lead to the other sections, and the image attachments whose files exist.</summary>
public static class EpubExporter
{
    public const string ContentDocument = "book.xhtml";

    /// <summary>Writes the EPUB and returns the references it could not carry.</summary>
    public static IReadOnlyList<string> Export(GameBookProject project, string path)
    {
        var excluded = new List<string>();
        // OrderBy is stable, so scenes sharing a card id keep their project order.
        var scenes = project.Scenes.OrderBy(scene => scene.CardId).ToList();
        // DistinctBy keeps the first scene in card order for a repeated id, so ToDictionary does
        // not throw and a link to that id leads to the lowest card.
        var ids = scenes.DistinctBy(scene => scene.Id).ToDictionary(scene => scene.Id, scene => scene.CardId);
        var images = new List<(string Name, string Source)>();
        var body = new StringBuilder();

        foreach (var scene in scenes)
        {
            // The scene-{CardId} anchor is the target of both the section links and the navigation
            // entries.
            body.AppendLine($"<section id=\"scene-{scene.CardId}\" data-role=\"{scene.Role}\" data-ending=\"{Escape(scene.EndingType ?? "")}\">");
            body.AppendLine($"<h2>{Escape(scene.DisplayTitleOrAuthorTitle())}</h2>");
            // Newlines are replaced after escaping so the inserted <br/> stays markup; "a\nb"
            // becomes "a<br/>b".
            body.AppendLine($"<p>{Escape(scene.Body).Replace("\n", "<br/>")}</p>");
            foreach (var attachment in scene.MediaAttachments)
            {
                // Only files found at this point are packaged; the path is reported instead.
                if (!File.Exists(attachment.SourcePath))
                {
                    excluded.Add(attachment.SourcePath);
                    continue;
                }

                // The number counts existing images across all scenes, starting at 1, so a third
                // image "x.PNG" becomes "images/3.png"; the lower-cased extension is what
                // MediaType matches.
                var name = $"images/{images.Count + 1}{Path.GetExtension(attachment.SourcePath).ToLowerInvariant()}";
                images.Add((name, attachment.SourcePath));
                body.AppendLine($"<img src=\"{name}\" alt=\"{Escape(attachment.Caption)}\"/>");
            }

            foreach (var link in scene.Links())
            {
                if (ids.TryGetValue(link.ToSceneId, out var cardId))
                {
                    body.AppendLine($"<p><a href=\"#scene-{cardId}\">{Escape(link.Label)}</a></p>");
                }
                else
                {
                    // An unresolved link is reported as card and target, such as "12→abc", with no
                    // anchor written.
                    excluded.Add($"{scene.CardId}→{link.ToSceneId}");
                }
            }

            body.AppendLine("</section>");
        }

        var title = Escape(project.Meta.Title);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The mimetype entry goes first and is stored uncompressed, as the EPUB container format
        // expects.
        Write(zip, "mimetype", "application/epub+zip", CompressionLevel.NoCompression);
        Write(zip, "META-INF/container.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">" +
            "<rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
        // Manifest ids img1, img2 and so on follow the order of the names in images.
        var manifest = string.Concat(images.Select((image, index) =>
            $"<item id=\"img{index + 1}\" href=\"{image.Name}\" media-type=\"{MediaType(image.Name)}\"/>"));
        // A new GUID is made on each export, so two exports of the same book get different
        // identifiers.
        Write(zip, "OEBPS/content.opf",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"uid\" xml:lang=\"ja\">" +
            $"<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"uid\">urn:uuid:{Guid.NewGuid()}</dc:identifier><dc:title>{title}</dc:title>" +
            $"<dc:creator>{Escape(project.Meta.Author)}</dc:creator><dc:language>ja</dc:language><meta property=\"dcterms:modified\">{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</meta></metadata>" +
            "<manifest><item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>" +
            $"<item id=\"book\" href=\"{ContentDocument}\" media-type=\"application/xhtml+xml\"/>{manifest}</manifest><spine><itemref idref=\"book\"/></spine></package>");
        Write(zip, "OEBPS/nav.xhtml", Xhtml(title,
            "<nav epub:type=\"toc\"><ol>" + string.Concat(scenes.Select(scene =>
                $"<li><a href=\"{ContentDocument}#scene-{scene.CardId}\">{scene.CardId}. {Escape(scene.DisplayTitleOrAuthorTitle())}</a></li>")) + "</ol></nav>"));
        // The title was escaped once and is reused in the head and the heading.
        Write(zip, $"OEBPS/{ContentDocument}", Xhtml(title, $"<h1>{title}</h1>\n{body}"));
        foreach (var (name, source) in images)
        {
            // Source files are read only here; the earlier existence check just decides which
            // images are included.
            zip.CreateEntryFromFile(source, $"OEBPS/{name}");
        }

        return excluded;
    }

    private static string Xhtml(string title, string body) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE html>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"ja\">" +
        $"<head><meta charset=\"utf-8\"/><title>{title}</title></head><body>\n{body}\n</body></html>";

    /// <summary>
    /// Disposing the writer closes the entry before the next one is created, since an archive in
    /// create mode allows one open entry at a time; UTF8Encoding(false) writes no byte-order mark.
    /// </summary>
    private static void Write(ZipArchive zip, string name, string text, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name, level).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// Any other extension, including ".jpg" and ".jpeg", is declared as JPEG.
    /// </summary>
    private static string MediaType(string name) => Path.GetExtension(name) switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".webp" => "image/webp",
        _ => "image/jpeg"
    };

    /// <summary>
    /// HtmlEncode also escapes quotes, so the result can be placed inside attribute values.
    /// </summary>
    private static string Escape(string value) => WebUtility.HtmlEncode(value);
}
