/*
 * Small view-side wrappers that turn book models into what the authoring window's lists, graph and
 * dialogs bind to. Most of them read straight through to their model, so edits made through
 * MediaViewItem's setters land in the MediaResource itself. GraphNode fixes each card's size.
 * GraphEdge uses those sizes to compute its line and arrow head once, at construction, from the
 * two nodes' positions at that moment. ConfirmDialogViewModel carries a question and its button
 * texts to a dialog and carries the chosen ConfirmResult back.
 */
using Avalonia;
using Avalonia.Media;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Narrative;

namespace GameBookMaker.Authoring.ViewModels;

public enum PageContentPart
{
    Text,
    Command
}

public enum FocusArea
{
    Pages,
    Content,
    Parameters
}

public enum ConfirmResult
{
    None,
    Confirmed,
    Secondary,
    Cancelled
}

/// <summary>A page of an open book, as the fragment search finds it.</summary>
public sealed record FragmentSearchResult(string BookId, string FragmentId, string Label);

/// <summary>One row of the fragment list: the result, its label with the dirty mark, and its book's file name.</summary>
public sealed record FragmentListItem(FragmentSearchResult Fragment, string Label, string FileName)
{
    /// <summary>
    /// With FileName "a.json" and FragmentId "intro" this reads "a.json / intro".
    /// </summary>
    public string DocumentLabel => $"{FileName} / {Fragment.FragmentId}";
}

public sealed record ParameterListItem(GameParameter Model)
{
    /// <summary>
    /// For a parameter with display name Life, id hp and default 10 this reads "Life (hp) = 10".
    /// </summary>
    public string ToDisplayString => $"{Model.DisplayName} ({Model.Id}) = {Model.DefaultValue}";
}

public sealed record PreviewTag(string Tag, string Description, string Kind);

public sealed record NarrativeSourceViewModel(NarrativeSource Source)
{
    public string DisplayName => Source.DisplayName;
}

/// <summary>A line of a book-data list.</summary>
public sealed record LabelItem(string Label)
{
    public override string ToString() => Label;
}

/// <summary>The image list's row of a media, which the file button folds open.</summary>
public sealed class MediaViewItem(MediaResource model, BookDocument document)
{
    public MediaResource Model { get; } = model;

    public BookDocument Document { get; } = document;

    /// <summary>
    /// Pure view state for the fold-open row; it is not stored in the MediaResource.
    /// </summary>
    public bool IsExpanded { get; set; }

    /// <summary>
    /// Only the last path segment is shown, so "img/a.png" displays as "a.png".
    /// </summary>
    public string FileName => Path.GetFileName(Model.SourcePath);

    public string Kind => Model.Kind;

    /// <summary>
    /// These setters write into the model directly, so the row keeps no copy that could drift from
    /// the book.
    /// </summary>
    public string Caption { get => Model.Caption; set => Model.Caption = value; }

    public string SourcePath { get => Model.SourcePath; set => Model.SourcePath = value; }

    public bool Autoplay { get => Model.Autoplay; set => Model.Autoplay = value; }

    public bool Loop { get => Model.Loop; set => Model.Loop = value; }
}

/// <summary>One content of the selected page, with every field the content row shows.</summary>
public sealed class PageContentViewItem(PageContent model, int index, int pageNumber, BookDocument document)
{
    public PageContent Model { get; } = model;

    public int Index { get; } = index;

    /// <summary>
    /// Index is zero-based while the header counts from one, so index 0 of a Dialogue content shows
    /// "#1 Dialogue".
    /// </summary>
    public string Header => $"#{Index + 1} {Model.Type}";

    public string PageNumber => $"P{pageNumber}";

    public string CommandText => Model.Command;

    public string SymbolText => Model.Type switch
    {
        PageContentType.Dialogue => "「」",
        PageContentType.Choice => "{ }",
        _ => "-"
    };

    public string MediaIdText => Model.MediaId ?? "";

    public string LoopIndexText => $"L{Model.LoopIndex}";

    public string LayerIndexText => $"Z{Model.LayerIndex}";

    public string DeviceTypeText => Model.DeviceType ?? "";

    public string DialogueText => Model.Dialogue ?? "";

    public string Caption => Model.Caption ?? "";

    public string ResultJumpText => Model.ResultJump ?? "";

    public string CancelJumpText => Model.CancelJump ?? "";

    public string NotifyMsgText => Model.NotifyMessage ?? "";

    /// <summary>
    /// Only non-blank parts are joined, so Dialogue "Hi" with a null Caption gives "Hi", and both
    /// blank give an empty string.
    /// </summary>
    public string Display => string.Join(" / ", new[] { Model.Dialogue, Model.Caption }.Where(text => !string.IsNullOrWhiteSpace(text)));

    public IEnumerable<string> ParameterIndicators => Model.ParameterChanges.Select(effect => $"{effect.Target} {effect.Kind} {effect.Value}");

    /// <summary>
    /// Re-queried on every read; it yields each of the book's medias whose Id equals this content's
    /// MediaId.
    /// </summary>
    public IEnumerable<MediaResource> MediaQueueItems => document.Medias.Where(media => media.Id == Model.MediaId);
}

/// <summary>A palette entry: one scene.</summary>
public sealed record PaletteRef(Scene Scene, string Status)
{
    public int CardId => Scene.CardId;

    public SceneRole Role => Scene.Role;

    /// <summary>
    /// The checks run in order: a dice check wins over the Ending role, which wins over having
    /// choices, so an ending with choices still shows "ending".
    /// </summary>
    public string RecordType => Scene.DiceCheck is not null ? "dice" : Scene.Role == SceneRole.Ending ? "ending" : Scene.Choices.Count > 0 ? "choice" : "scene";

    public string Title => Scene.AuthorTitle;

    /// <summary>
    /// Bodies longer than 60 UTF-16 characters are cut to the first 60 plus an ellipsis; a body of
    /// exactly 60 is shown whole.
    /// </summary>
    public string Summary => Scene.Body.Length > 60 ? Scene.Body[..60] + "…" : Scene.Body;
}

/// <summary>A card of the story graph, at its scene's position.</summary>
public sealed record GraphNode(Scene Scene)
{
    /// <summary>
    /// GraphEdge anchors its lines on these dimensions, so the card template has to use the same
    /// size for arrows to meet the card edges.
    /// </summary>
    public const double Width = 260;
    public const double Height = 150;

    public double X => Scene.Position.X;

    public double Y => Scene.Position.Y;
}

/// <summary>A link drawn from card to card, with an arrow head, coloured by kind.</summary>
public sealed class GraphEdge
{
    public GraphEdge(GraphNode from, GraphNode to, SceneLink link)
    {
        Link = link;
        // Lines leave the middle of the source card's right edge and enter the middle of the
        // target's left edge; a source at (0,0) and a target at (400,100) give a start of (260,75)
        // and an end of (400,175).
        StartPoint = new Point(from.X + GraphNode.Width, from.Y + GraphNode.Height / 2);
        EndPoint = new Point(to.X, to.Y + GraphNode.Height / 2);
        // The arrow head's two points lie 12 units back from the end, turned 0.4 radians to either
        // side of the line's direction.
        var angle = Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
        ArrowPointA = EndPoint - new Point(12 * Math.Cos(angle - 0.4), 12 * Math.Sin(angle - 0.4));
        ArrowPointB = EndPoint - new Point(12 * Math.Cos(angle + 0.4), 12 * Math.Sin(angle + 0.4));
        // Any link kind other than the three named ones is drawn in DarkGoldenrod.
        Stroke = link.Kind switch
        {
            "next" => Brushes.SteelBlue,
            "success" => Brushes.SeaGreen,
            "failure" => Brushes.IndianRed,
            _ => Brushes.DarkGoldenrod
        };
    }

    public SceneLink Link { get; }

    public Point StartPoint { get; }

    public Point EndPoint { get; }

    public Point ArrowPointA { get; }

    public Point ArrowPointB { get; }

    public IBrush Stroke { get; }

    public string DirectionLabel => "→";

    public string Label => Link.Label;

    /// <summary>
    /// The midpoint of the straight line between start and end.
    /// </summary>
    public Point Middle => (StartPoint + EndPoint) / 2;
}

public sealed class ConfirmDialogViewModel(string message, string confirmButtonText = "OK",
    string secondaryButtonText = "", string cancelButtonText = "キャンセル")
{
    public string Message { get; } = message;

    public string ConfirmButtonText { get; } = confirmButtonText;

    public string SecondaryButtonText { get; } = secondaryButtonText;

    public string CancelButtonText { get; } = cancelButtonText;

    /// <summary>
    /// Starts as None and stays None until the dialog sets it, so callers must treat None like a
    /// cancel.
    /// </summary>
    public ConfirmResult Result { get; set; }
}
