using System.ComponentModel;

namespace GameBookMaker.Core.Models;

public enum ParameterSetupMode
{
    Fixed,
    Roll
}

/// <summary>A parameter of the book; [Category] names the property panel group that edits it.</summary>
public sealed class GameParameter
{
    [Category("Param"), DisplayName("ID")]
    public string Id { get; set; } = "";

    [Category("Param"), DisplayName("表示名")]
    public string DisplayName { get; set; } = "";

    [Category("Param"), DisplayName("初期値")]
    public int DefaultValue { get; set; }

    [Category("Param"), DisplayName("最小")]
    public int Min { get; set; }

    [Category("Param"), DisplayName("最大")]
    public int Max { get; set; } = 100;

    [Category("Param"), DisplayName("死亡判定")]
    public bool IsLifeParameter { get; set; }

    [Category("Param"), DisplayName("閾値")]
    public int DeathBelowOrEqual { get; set; }

    [Category("Param"), DisplayName("決定方法")]
    public ParameterSetupMode SetupMode { get; set; }

    [Category("Param"), DisplayName("式")]
    public string? RollFormula { get; set; }
}
