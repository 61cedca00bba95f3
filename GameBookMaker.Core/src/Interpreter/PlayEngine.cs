using System.Globalization;
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Interpreter;

/// <summary>Plays a book: the current scene, the parameter values, and one step back at a time.</summary>
public sealed class PlayEngine
{
    private readonly GameBookProject _project;
    private readonly Func<int, int> _roll;
    private readonly Stack<(string? SceneId, Dictionary<string, int> Values)> _history = new();
    private Dictionary<string, int> _values = new(StringComparer.Ordinal);

    /// <param name="roll">Gives one die of the given sides (1..sides); a random die where none is given.</param>
    public PlayEngine(GameBookProject project, Func<int, int>? roll = null)
    {
        _project = project;
        _roll = roll ?? (sides => Random.Shared.Next(1, sides + 1));
    }

    public Scene? Current { get; private set; }

    public IReadOnlyDictionary<string, int> Values => _values;

    public int? LastRoll { get; private set; }

    public bool CanGoBack => _history.Count > 0;

    public void Start(Scene? from = null)
    {
        _history.Clear();
        LastRoll = null;
        _values = _project.Parameters.ToDictionary(
            parameter => parameter.Id,
            parameter => parameter.SetupMode == ParameterSetupMode.Roll
                ? Math.Clamp(DiceEngine.RollFormula(parameter.RollFormula, _roll), parameter.Min, parameter.Max)
                : parameter.DefaultValue,
            StringComparer.Ordinal);
        Current = null;
        Enter(from ?? _project.TitleScene ?? _project.Scenes.OrderBy(scene => scene.CardId).FirstOrDefault());
    }

    /// <summary>Follows the scene's dice check or its default link; false where there is neither.</summary>
    public bool Next()
    {
        if (Current is null) return false;
        if (Current.DiceCheck is { Tiers.Count: >= 2 } check)
        {
            Remember();
            LastRoll = _roll(6) + _roll(6);
            var tier = DiceEngine.Meets(check.Comparator, LastRoll.Value, check.BaseTarget) ? check.Tiers[0] : check.Tiers[1];
            Apply(tier.Effects);
            GoTo(tier.Next);
            return true;
        }

        if (string.IsNullOrWhiteSpace(Current.DefaultNext)) return false;
        Remember();
        GoTo(Current.DefaultNext);
        return true;
    }

    /// <summary>Takes a choice; a failed dice roll keeps the scene and returns false.</summary>
    public bool Choose(ChoiceOption choice)
    {
        if (choice.RequiresDice)
        {
            LastRoll = _roll(6) + _roll(6) + DiceBonus(choice);
            if (LastRoll < choice.BaseDifficulty) return false;
        }

        Remember();
        Apply(choice.Effects);
        GoTo(choice.Next);
        return true;
    }

    public bool Back()
    {
        if (_history.Count == 0) return false;
        var (sceneId, values) = _history.Pop();
        Current = _project.Scenes.FirstOrDefault(scene => scene.Id == sceneId);
        _values = values;
        return true;
    }

    private int DiceBonus(ChoiceOption choice)
    {
        if (string.IsNullOrWhiteSpace(choice.CorrectionParameterId) ||
            !_values.TryGetValue(choice.CorrectionParameterId, out var value))
        {
            return 0;
        }

        return value / Math.Max(1, choice.CorrectionDivisor) + _project.DiceCorrections
            .Where(correction => correction.ParameterId == choice.CorrectionParameterId && correction.Applies(value))
            .Sum(correction => correction.RollModifier);
    }

    private void Remember() => _history.Push((Current?.Id, new Dictionary<string, int>(_values, StringComparer.Ordinal)));

    private void GoTo(string? sceneId)
    {
        if (Current?.EndingType == "dead_end") return;
        if (Current is not null) Apply(Current.OnExit);
        if (Current?.EndingType == "dead_end") return;
        Enter(_project.Scenes.FirstOrDefault(scene => scene.Id == sceneId));
    }

    private void Enter(Scene? scene)
    {
        Current = scene;
        if (scene is not null) Apply(scene.OnEnter);
    }

    private void Apply(IEnumerable<Effect> effects)
    {
        foreach (var effect in effects)
        {
            var parameter = _project.Parameters.FirstOrDefault(candidate => candidate.Id == effect.Target);
            if (parameter is null || !int.TryParse(effect.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount))
            {
                continue;
            }

            var value = effect.Kind == EffectKind.Set ? amount : _values.GetValueOrDefault(parameter.Id) + amount;
            _values[parameter.Id] = Math.Clamp(value, parameter.Min, Math.Max(parameter.Min, parameter.Max));
            if (parameter.IsLifeParameter && _values[parameter.Id] <= parameter.DeathBelowOrEqual &&
                _project.Scenes.FirstOrDefault(candidate => candidate.EndingType == "dead_end") is { } deadEnd)
            {
                Current = deadEnd;
            }
        }
    }
}
