namespace GameBookMaker.Core.Diagnostics;

/// <summary>The dev tool's dice correction: adds RollModifier to a roll for ParameterId when "value Operator Value" holds.</summary>
public sealed class DiceCorrection
{
    public string ParameterId { get; set; } = "";

    public string Operator { get; set; } = ">=";

    public int Value { get; set; }

    public int RollModifier { get; set; }

    public bool Applies(int parameterValue) => Operator.Trim() switch
    {
        ">=" => parameterValue >= Value,
        "<=" => parameterValue <= Value,
        ">" => parameterValue > Value,
        "<" => parameterValue < Value,
        "==" => parameterValue == Value,
        _ => false
    };
}
