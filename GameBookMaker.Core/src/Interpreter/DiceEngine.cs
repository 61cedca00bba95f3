using System.Globalization;
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Interpreter;

public static class DiceEngine
{
    public static bool Meets(DiceComparator comparator, int total, int target) => comparator switch
    {
        DiceComparator.LessThan => total < target,
        DiceComparator.LessOrEqual => total <= target,
        _ => total >= target
    };

    /// <summary>How many of the 36 outcomes of two six-sided dice meet the check.</summary>
    public static int SuccessfulOutcomes(DiceCheck check)
    {
        var count = 0;
        for (var first = 1; first <= 6; first++)
        {
            for (var second = 1; second <= 6; second++)
            {
                if (Meets(check.Comparator, first + second, check.BaseTarget)) count++;
            }
        }

        return count;
    }

    public static string FormatSuccessRate(DiceCheck check)
    {
        var count = SuccessfulOutcomes(check);
        return string.Create(CultureInfo.InvariantCulture, $"{count * 100.0 / 36:0.0}% ({count}/36)");
    }

    /// <summary>Rolls a formula such as "3d6" or "2d6+6"; roll(sides) gives one die.</summary>
    public static int RollFormula(string? formula, Func<int, int> roll)
    {
        var text = string.IsNullOrWhiteSpace(formula) ? "3d6" : formula.Replace(" ", "").ToLowerInvariant();
        var plus = text.IndexOfAny(['+', '-'], 1);
        var bonus = plus > 0 ? int.Parse(text[plus..], CultureInfo.InvariantCulture) : 0;
        var dice = (plus > 0 ? text[..plus] : text).Split('d');
        if (dice.Length != 2) return int.Parse(text, CultureInfo.InvariantCulture);
        var count = dice[0].Length == 0 ? 1 : int.Parse(dice[0], CultureInfo.InvariantCulture);
        var total = bonus;
        for (var i = 0; i < count; i++) total += roll(int.Parse(dice[1], CultureInfo.InvariantCulture));
        return total;
    }
}
