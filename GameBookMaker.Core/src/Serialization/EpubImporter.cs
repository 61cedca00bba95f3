/*
 * Opens an EPUB archive, follows the container's first rootfile to the package, and reads title,
 * creator and a manifest map from item id to href. Each spine item is loaded in order, and every
 * XHTML section becomes a scene numbered after the previous ones, with role, heading, non-link
 * paragraphs and ending taken from the section. Links are collected during that pass and resolved
 * only after all sections are known, so a link may point forward; one whose anchor matches no
 * section adds no choice. A missing archive entry raises InvalidDataException.
 */
using System.IO.Compression;
using System.Xml.Linq;
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Serialization;

/// <summary>Reads an EPUB 3 as a book: each section of its content documents becomes a scene (title, body),
/// and its links to other sections become choices.</summary>
public static class EpubImporter
{
    private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";
    private static readonly XNamespace Container = "urn:oasis:names:tc:opendocument:xmlns:container";
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";

    public static GameBookProject Import(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // First throws when the container has no rootfile; any further rootfiles are ignored.
        var packagePath = Read(zip, "META-INF/container.xml").Descendants(Container + "rootfile").First().Attribute("full-path")!.Value;
        var package = Read(zip, packagePath);
        // "OEBPS/content.opf" gives "OEBPS"; a package at the archive root gives an empty folder,
        // and backslashes from Windows paths become zip separators.
        var folder = Path.GetDirectoryName(packagePath)?.Replace('\\', '/') ?? "";
        // A repeated item id makes ToDictionary throw.
        var manifest = package.Descendants(Opf + "item").ToDictionary(item => item.Attribute("id")!.Value, item => item.Attribute("href")!.Value);
        var project = new GameBookProject();
        // Matching on the local name takes the first title in any namespace, else the archive's
        // file name.
        project.Meta.Title = package.Descendants().FirstOrDefault(element => element.Name.LocalName == "title")?.Value ?? Path.GetFileNameWithoutExtension(path);
        project.Meta.Author = package.Descendants().FirstOrDefault(element => element.Name.LocalName == "creator")?.Value ?? "";

        var links = new List<(Scene Scene, string Anchor, string Label)>();
        var anchors = new Dictionary<string, Scene>(StringComparer.Ordinal);
        foreach (var itemRef in package.Descendants(Opf + "itemref"))
        {
            // An idref absent from the manifest throws; hrefs are resolved relative to the package
            // folder.
            var document = Read(zip, string.IsNullOrEmpty(folder) ? manifest[itemRef.Attribute("idref")!.Value] : $"{folder}/{manifest[itemRef.Attribute("idref")!.Value]}");
            foreach (var section in document.Descendants(Xhtml + "section"))
            {
                // Scenes are laid out in a row 280 apart, so the third scene sits at X = 40 + 2 ×
                // 280 = 600.
                var scene = new Scene
                {
                    CardId = project.Scenes.Count + 1,
                    Role = Enum.TryParse<SceneRole>((string?)section.Attribute("data-role"), out var role) ? role : SceneRole.Normal,
                    AuthorTitle = section.Element(Xhtml + "h2")?.Value.Trim() ?? "",
                    Body = string.Join("\n", section.Elements(Xhtml + "p").Where(paragraph => paragraph.Element(Xhtml + "a") is null)
                        .Select(paragraph => string.Join("\n", paragraph.Nodes().Where(node => node is not XElement { Name.LocalName: "br" })
                            .Select(node => node is XElement element ? element.Value : ((XText)node).Value)))),
                    EndingType = string.IsNullOrEmpty((string?)section.Attribute("data-ending")) ? null : (string?)section.Attribute("data-ending"),
                    Position = new GraphPosition { X = 40 + project.Scenes.Count * 280, Y = 40 }
                };
                scene.DisplayTitle = scene.AuthorTitle;
                project.Scenes.Add(scene);
                // A section without an id is keyed by the scene's own id, and a repeated id keeps
                // the later section.
                anchors[(string?)section.Attribute("id") ?? scene.Id] = scene;
                foreach (var anchor in section.Descendants(Xhtml + "a"))
                {
                    // Only the text after the last '#' is kept, so an href without '#' is used
                    // whole.
                    links.Add((scene, ((string?)anchor.Attribute("href") ?? "").Split('#').Last(), anchor.Value.Trim()));
                }
            }
        }

        foreach (var (scene, anchor, label) in links)
        {
            if (anchors.TryGetValue(anchor, out var target))
            {
                scene.Choices.Add(new ChoiceOption { Label = label, Next = target.Id });
            }
        }

        return project;
    }

    private static XDocument Read(ZipArchive zip, string name)
    {
        using var stream = (zip.GetEntry(name) ?? throw new InvalidDataException($"EPUB に {name} がありません。")).Open();
        return XDocument.Load(stream);
    }
}
