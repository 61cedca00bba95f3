using System.Collections.ObjectModel;

namespace GameBookMaker.Core.Models;

public enum SceneRole
{
    Title,
    Opening,
    Normal,
    Ending
}

public sealed class GraphPosition
{
    public double X { get; set; }

    public double Y { get; set; }
}

/// <summary>One outgoing link of a scene; Kind is "next", "choice" or the dice tier's id.</summary>
public sealed record SceneLink(string ToSceneId, string Kind, string Label);

public sealed class Scene
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public int CardId { get; set; }

    public SceneRole Role { get; set; } = SceneRole.Normal;

    public string AuthorTitle { get; set; } = "";

    public string DisplayTitle { get; set; } = "";

    public string Body { get; set; } = "";

    public GraphPosition Position { get; set; } = new();

    public DiceCheck? DiceCheck { get; set; }

    public string? EndingType { get; set; }

    public string? DefaultNext { get; set; }

    public ObservableCollection<ChoiceOption> Choices { get; set; } = new();

    public ObservableCollection<MediaAttachment> MediaAttachments { get; set; } = new();

    public ObservableCollection<Effect> OnEnter { get; set; } = new();

    public ObservableCollection<Effect> OnExit { get; set; } = new();

    public IEnumerable<SceneLink> Links()
    {
        if (!string.IsNullOrWhiteSpace(DefaultNext))
        {
            yield return new SceneLink(DefaultNext, "next", "次へ");
        }

        foreach (var choice in Choices.Where(choice => !string.IsNullOrWhiteSpace(choice.Next)))
        {
            yield return new SceneLink(choice.Next!, "choice", choice.Label);
        }

        foreach (var tier in DiceCheck?.Tiers.Where(tier => !string.IsNullOrWhiteSpace(tier.Next)) ?? [])
        {
            yield return new SceneLink(tier.Next!, tier.Id, tier.Id);
        }
    }
}

public sealed class ChoiceOption
{
    public string Label { get; set; } = "";

    public string? Next { get; set; }

    public ObservableCollection<Effect> Effects { get; set; } = new();

    public bool RequiresDice { get; set; }

    public int BaseDifficulty { get; set; } = 7;

    public string? CorrectionParameterId { get; set; }

    public int CorrectionDivisor { get; set; } = 1;
}

public enum DiceComparator
{
    OrAbove,
    LessThan,
    LessOrEqual
}

public sealed class DiceCheck
{
    public int BaseTarget { get; set; } = 7;

    public DiceComparator Comparator { get; set; } = DiceComparator.OrAbove;

    /// <summary>A new check holds its two tiers: success first, failure second.</summary>
    public ObservableCollection<DiceTier> Tiers { get; set; } = new() { new DiceTier { Id = "success" }, new DiceTier { Id = "failure" } };
}

public sealed class DiceTier
{
    public string Id { get; set; } = "";

    public string? Next { get; set; }

    public ObservableCollection<Effect> Effects { get; set; } = new();
}

public enum EffectKind
{
    Add,
    Set
}

public sealed class Effect
{
    public EffectKind Kind { get; set; } = EffectKind.Add;

    public string Target { get; set; } = "";

    public string Value { get; set; } = "";
}

public sealed class MediaAttachment
{
    public string SourcePath { get; set; } = "";

    public string FileName => Path.GetFileName(SourcePath);

    public string Kind { get; set; } = "image";

    public string Caption { get; set; } = "";

    public bool Autoplay { get; set; }

    public bool Loop { get; set; }
}
