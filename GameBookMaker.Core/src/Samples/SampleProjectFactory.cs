/*
 * Builds an in-memory sample project that passes the rules ProjectValidator checks: a title scene
 * with CardId 1 and a DefaultNext, one opening, a dead_end ending, and effects that target
 * declared parameters. The scenes are created first. They are then wired together through their
 * Ids by DefaultNext, choices and dice tiers, and finally placed, with the parameter list, into a
 * new GameBookProject.
 */
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Samples;

public static class SampleProjectFactory
{
    public static GameBookProject Create()
    {
        // Position holds graph coordinates: the main path steps X by 280, and the three endings
        // share X 1160 and stack at Y 0, 160 and 320.
        var title = new Scene
        {
            CardId = 1,
            Role = SceneRole.Title,
            AuthorTitle = "タイトル画面",
            DisplayTitle = "タイトル画面",
            Position = new GraphPosition { X = 40, Y = 40 }
        };
        var opening = new Scene
        {
            CardId = 2,
            Role = SceneRole.Opening,
            AuthorTitle = "雨の夜、洋館へ",
            DisplayTitle = "雨の夜、洋館へ",
            Body = "あなたは差出人不明の招待状に導かれ、山奥の洋館へ辿り着いた。",
            Position = new GraphPosition { X = 320, Y = 40 }
        };
        var foyer = new Scene
        {
            CardId = 3,
            Role = SceneRole.Normal,
            AuthorTitle = "玄関ホール",
            DisplayTitle = "玄関ホール",
            Body = "濡れた床には泥の足跡が残っている。奥の扉から物音がした。",
            Position = new GraphPosition { X = 600, Y = 40 }
        };
        var investigation = new Scene
        {
            CardId = 4,
            Role = SceneRole.Normal,
            AuthorTitle = "書斎の判定",
            DisplayTitle = "書斎の判定",
            Body = "本棚の裏に隠された手がかりを探す。",
            DiceCheck = new DiceCheck { BaseTarget = 8 },
            Position = new GraphPosition { X = 880, Y = 40 }
        };
        var goodEnding = new Scene
        {
            CardId = 5,
            Role = SceneRole.Ending,
            AuthorTitle = "真相への糸口",
            DisplayTitle = "真相への糸口",
            Body = "あなたは床板の下から、事件の時刻を覆す手紙を見つけた。",
            EndingType = "GoodEnd",
            Position = new GraphPosition { X = 1160, Y = 0 }
        };
        var badEnding = new Scene
        {
            CardId = 6,
            Role = SceneRole.Ending,
            AuthorTitle = "見落とした痕跡",
            DisplayTitle = "見落とした痕跡",
            Body = "手がかりは見つからず、真相は闇に沈んだ。",
            EndingType = "BadEnd",
            Position = new GraphPosition { X = 1160, Y = 160 }
        };
        // No scene links here; ProjectValidator requires a dead_end ending to exist and skips it
        // when it reports unreachable scenes.
        var deadEnd = new Scene
        {
            CardId = 7,
            Role = SceneRole.Ending,
            AuthorTitle = "体力ゼロ",
            DisplayTitle = "あなたは死んでしまった",
            Body = "あなたは死んでしまった",
            EndingType = "dead_end",
            Position = new GraphPosition { X = 1160, Y = 320 }
        };

        // 固定リンク①: タイトル「はじまる」 -> オープニング
        title.DefaultNext = opening.Id;
        // 固定リンク②: オープニング -> 玄関ホール
        opening.DefaultNext = foyer.Id;

        foyer.Choices.Add(new ChoiceOption { Label = "奥の扉へ進む", Next = investigation.Id });
        // This second choice lets the player reach the bad ending without the dice check.
        foyer.Choices.Add(new ChoiceOption { Label = "ここで調査を終える", Next = badEnding.Id });

        investigation.DiceCheck.Tiers[0].Next = goodEnding.Id;
        investigation.DiceCheck.Tiers[1].Next = badEnding.Id;
        // Adds "-1" to hp on the second tier; the "hp" target must match a parameter Id exactly,
        // or the validator reports an undefined parameter.
        investigation.DiceCheck.Tiers[1].Effects.Add(new Effect
        {
            Kind = EffectKind.Add,
            Target = "hp",
            Value = "-1"
        });

        // The eight stats from str to edu use SetupMode Roll within 3 to 18, hp and mp range from
        // 0 to 20, and mov ranges from 1 to 12 with a default of 8.
        return new GameBookProject
        {
            Meta = { Title = "GameBookMaker Sample", Author = "作者名" },
            Parameters =
            {
                new GameParameter
                {
                    // hp is the life parameter, and its DeathBelowOrEqual of 0 matches its Min of
                    // 0.
                    Id = "hp", DisplayName = "HP", DefaultValue = 10, Min = 0, Max = 20,
                    IsLifeParameter = true, DeathBelowOrEqual = 0
                },
                new GameParameter { Id = "mp", DisplayName = "MP", DefaultValue = 10, Min = 0, Max = 20 },
                new GameParameter { Id = "str", DisplayName = "STR", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "dex", DisplayName = "DEX", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "int", DisplayName = "INT", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "con", DisplayName = "CON", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "app", DisplayName = "APP", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "pow", DisplayName = "POW", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "siz", DisplayName = "SIZ", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "edu", DisplayName = "EDU", DefaultValue = 10, Min = 3, Max = 18, SetupMode = ParameterSetupMode.Roll },
                new GameParameter { Id = "mov", DisplayName = "移動率", DefaultValue = 8, Min = 1, Max = 12 }
            },
            Scenes = { title, opening, foyer, investigation, goodEnding, badEnding, deadEnd }
        };
    }
}
