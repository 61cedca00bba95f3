/*
 * Exercises the core library without a window. It covers the sample book and its validator, the
 * HTML and EPUB exporters, the EPUB importer, dice success counts, JSON save and load, the play
 * engine and the page animation. Play engine tests pass a function that returns each die's face
 * from its number of sides, so rolls are predictable. File output goes to a per-instance temporary
 * folder removed on dispose. The animation test also runs the ffmpeg and ffprobe programs, so both
 * must be on the path.
 */
using System.Diagnostics;
using System.Globalization;
using GameBookMaker.Core.Diagnostics;
using GameBookMaker.Core.Generation;
using GameBookMaker.Core.Interpreter;
using GameBookMaker.Core.Models;
using GameBookMaker.Core.Narrative;
using GameBookMaker.Core.Renderers;
using GameBookMaker.Core.Samples;
using GameBookMaker.Core.Serialization;
using GameBookMaker.Core.Validators;

namespace GameBookMaker.Tests;

public sealed class LibraryTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("gbm-test-");

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public void Sample_project_is_linked_and_validates_clean()
    {
        var project = SampleProjectFactory.Create();

        // Assert.Empty means the sample is expected to give neither errors nor warnings.
        Assert.Equal(7, project.Scenes.Count);
        Assert.Equal(project.OpeningScene!.Id, project.TitleScene!.DefaultNext);
        Assert.Empty(ProjectValidator.Validate(project));
    }

    [Fact]
    public void Validator_reports_broken_links_unknown_parameters_and_unreachable_scenes()
    {
        var project = SampleProjectFactory.Create();
        // Each edit below breaks one rule. Card 3's first choice points to an unknown id, its
        // on-enter effect targets a parameter the book lacks, and the dead_end ending is removed.
        var foyer = project.Scenes.Single(scene => scene.CardId == 3);
        foyer.Choices[0].Next = "missing";
        foyer.OnEnter.Add(new Effect { Target = "luck", Value = "1" });
        project.Scenes.Remove(project.Scenes.Single(scene => scene.EndingType == "dead_end"));

        var messages = ProjectValidator.Validate(project).Select(issue => (issue.Severity, issue.Message)).ToList();

        Assert.Contains((ValidationSeverity.Error, "玄関ホール の遷移先が存在しません: missing"), messages);
        Assert.Contains((ValidationSeverity.Error, "玄関ホール が未定義パラメータを参照しています: luck"), messages);
        Assert.Contains((ValidationSeverity.Error, "体力ゼロ用のエンディング(dead_end)が必要です。"), messages);
        // Unreachability is reported as a warning, unlike the three errors above.
        Assert.Contains((ValidationSeverity.Warning, "書斎の判定 は開始地点から到達できません。"), messages);
    }

    [Fact]
    public void Validator_needs_one_title_as_the_first_card()
    {
        var project = SampleProjectFactory.Create();
        // Turning the first card into a normal scene gives two issues: there is no title at all,
        // and the first card is not a title.
        project.Scenes[0].Role = SceneRole.Normal;

        var messages = ProjectValidator.Validate(project).Select(issue => issue.Message).ToList();

        Assert.Contains("タイトル画面は必須で、1件だけ必要です。", messages);
        Assert.Contains("1枚目はタイトル画面にしてください。", messages);
        // An empty project yields exactly one issue.
        Assert.Single(ProjectValidator.Validate(new GameBookProject()));
    }

    [Fact]
    public void Html_export_shows_the_dice_success_rate_and_links_by_card()
    {
        var project = SampleProjectFactory.Create();
        var path = HtmlExporter.Export(project, _folder.FullName);
        var html = File.ReadAllText(path);

        // Two dice give 36 outcomes. Sums of 8 or more occur 5 + 4 + 3 + 2 + 1 = 15 times, so the
        // rate is 15/36 ≈ 41.7%.
        Assert.Contains("2d6で 合計が 8 以上なら成功。成功率: 41.7% (15/36)", html);
        // Links are anchors to scene-N ids by card number, labelled with that number.
        Assert.Contains("成功: <a href=\"#scene-5\">5へ</a> / 失敗: <a href=\"#scene-6\">6へ</a>", html);
        Assert.Contains("<article id=\"scene-7\" class=\"ending\">", html);
        // Switching to less-than counts the other 21 outcomes, 21/36 ≈ 58.3%. Render returns the
        // HTML without writing a file.
        project.Scenes.Single(scene => scene.DiceCheck is not null).DiceCheck!.Comparator = DiceComparator.LessThan;
        Assert.Contains("2d6で 合計が 8 未満なら成功。成功率: 58.3% (21/36)", HtmlExporter.Render(project));
    }

    [Theory]
    [InlineData(DiceComparator.OrAbove, 8, 15)]
    [InlineData(DiceComparator.LessThan, 8, 21)]
    [InlineData(DiceComparator.LessOrEqual, 2, 1)]
    public void Success_rate_counts_the_36_outcomes_of_two_dice(DiceComparator comparator, int target, int outcomes)
    {
        // LessOrEqual 2 succeeds only on a double one, a single outcome out of 36.
        Assert.Equal(outcomes, DiceEngine.SuccessfulOutcomes(new DiceCheck { Comparator = comparator, BaseTarget = target }));
    }

    [Fact]
    public void Json_save_and_load_keep_the_book_with_enums_as_names()
    {
        var project = SampleProjectFactory.Create();
        // A correction is added so that the round trip also covers that list.
        project.DiceCorrections.Add(new DiceCorrection { ParameterId = "str", Operator = ">", Value = 12, RollModifier = 2 });
        var path = Path.Combine(_folder.FullName, "sub", "book.json");

        ProjectJsonSerializer.Save(project, path);
        var loaded = ProjectJsonSerializer.Load(path);

        // Enums are written by name, such as "Title", not as numbers.
        Assert.Contains("\"Role\": \"Title\"", File.ReadAllText(path));
        // Serializing both books and comparing the text checks that loading keeps every serialized
        // field.
        Assert.Equal(ProjectJsonSerializer.Serialize(project), ProjectJsonSerializer.Serialize(loaded));
        Assert.Equal(2, loaded.Scenes[3].DiceCheck!.Tiers.Count);
        Assert.Equal(project.Scenes[0].Id, loaded.TitleScene!.Id);
    }

    [Fact]
    public void Play_engine_follows_links_and_picks_the_dice_tier()
    {
        var project = SampleProjectFactory.Create();
        // Every die rolls 1, so each two-dice check totals 2.
        var engine = new PlayEngine(project, _ => 1);

        engine.Start();
        Assert.Equal(1, engine.Current!.CardId);
        // Two Next calls go from card 1 through card 2 to card 3, whose first choice leads to card
        // 4.
        engine.Next();
        engine.Next();
        Assert.True(engine.Choose(engine.Current!.Choices[0]));
        Assert.Equal(4, engine.Current.CardId);
        // At card 4, a total of 2 takes the failure link to card 6 and costs 1 hp (10 to 9). Back
        // returns to card 4 and restores hp to 10.
        engine.Next();

        Assert.Equal(6, engine.Current.CardId);
        Assert.Equal(9, engine.Values["hp"]);
        Assert.True(engine.Back());
        Assert.Equal(4, engine.Current!.CardId);
        Assert.Equal(10, engine.Values["hp"]);
    }

    [Fact]
    public void Play_engine_rolls_setup_parameters_within_their_range()
    {
        var project = SampleProjectFactory.Create();
        project.Parameters.Single(parameter => parameter.Id == "str").RollFormula = "2d6+6";
        // The roller returns the number of sides, so each die shows its highest face, and 2d6+6
        // gives 6 + 6 + 6 = 18.
        var engine = new PlayEngine(project, sides => sides);

        engine.Start();

        Assert.Equal(18, engine.Values["str"]);
        Assert.Equal(18, engine.Values["dex"]);
        Assert.Equal(10, engine.Values["hp"]);
    }

    [Fact]
    public void Choice_dice_adds_the_parameter_bonus_and_matching_corrections()
    {
        var project = SampleProjectFactory.Create();
        var foyer = project.Scenes.Single(scene => scene.CardId == 3);
        var choice = foyer.Choices[0];
        choice.RequiresDice = true;
        choice.BaseDifficulty = 12;
        choice.CorrectionParameterId = "mov";
        choice.CorrectionDivisor = 2;
        // Each die shows 3, so the two dice total 6. The reported roll of 10 includes a bonus of 4
        // from mov with divisor 2. That falls short of the difficulty 12, so the choice fails and
        // the scene stays the same.
        var engine = new PlayEngine(project, _ => 3);
        engine.Start(foyer);

        Assert.False(engine.Choose(choice));
        Assert.Equal(10, engine.LastRoll);
        Assert.Same(foyer, engine.Current);

        // Only the ">= 8" correction is expected to apply here. It adds 2, so 10 + 2 = 12 meets
        // the difficulty and the choice leads to card 4.
        project.DiceCorrections.Add(new DiceCorrection { ParameterId = "mov", Operator = ">=", Value = 8, RollModifier = 2 });
        project.DiceCorrections.Add(new DiceCorrection { ParameterId = "mov", Operator = "<", Value = 8, RollModifier = 5 });
        Assert.True(engine.Choose(choice));
        Assert.Equal(12, engine.LastRoll);
        Assert.Equal(4, engine.Current!.CardId);
    }

    [Fact]
    public void Life_parameter_at_its_threshold_ends_in_dead_end()
    {
        var project = SampleProjectFactory.Create();
        var foyer = project.Scenes.Single(scene => scene.CardId == 3);
        // hp starts at 10, so this effect brings it to 0, where the engine sends play to the
        // dead_end ending.
        foyer.Choices[1].Effects.Add(new Effect { Target = "hp", Value = "-10" });
        var engine = new PlayEngine(project, _ => 1);
        engine.Start(foyer);

        engine.Choose(foyer.Choices[1]);

        Assert.Equal("dead_end", engine.Current!.EndingType);
        Assert.Equal(0, engine.Values["hp"]);
    }

    [Fact]
    public void Epub_export_imports_back_with_the_same_scenes_and_links()
    {
        var project = SampleProjectFactory.Create();
        var image = Path.Combine(_folder.FullName, "cover.png");
        // Any existing file serves as the image; its content is not checked here.
        File.WriteAllBytes(image, [137, 80, 78, 71]);
        project.Scenes[1].MediaAttachments.Add(new MediaAttachment { SourcePath = image });
        // A missing file and a link to an unknown scene are both left out of the EPUB. They are
        // returned in the exclusion list, the first by its path and the second as card→target.
        project.Scenes[1].MediaAttachments.Add(new MediaAttachment { SourcePath = "gone.png" });
        project.Scenes[2].Choices.Add(new ChoiceOption { Label = "x", Next = "nowhere" });
        var path = Path.Combine(_folder.FullName, "book.epub");

        var excluded = EpubExporter.Export(project, path);
        var imported = EpubImporter.Import(path);

        Assert.Equal(["gone.png", "3→nowhere"], excluded);
        using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
        {
            // EPUB archives must start with the mimetype entry.
            Assert.Equal("mimetype", zip.Entries[0].FullName);
            Assert.Contains(zip.Entries, entry => entry.FullName == "OEBPS/images/1.png");
        }

        // Card numbers, roles and bodies must match scene by scene, and each original display
        // title must come back as the author title.
        Assert.Equal(project.Scenes.Select(scene => (scene.CardId, scene.Role, scene.DisplayTitle, scene.Body)),
            imported.Scenes.Select(scene => (scene.CardId, scene.Role, scene.AuthorTitle, scene.Body)));
        int Card(GameBookProject book, string id) => book.Scenes.Single(scene => scene.Id == id).CardId;
        // Links are compared by target card number because imported scenes get their own ids. The
        // link to nowhere is dropped from the original side, since the export omits it.
        Assert.Equal(project.Scenes.Select(scene => scene.Links().Where(link => link.ToSceneId != "nowhere").Select(link => Card(project, link.ToSceneId))),
            imported.Scenes.Select(scene => scene.Links().Select(link => Card(imported, link.ToSceneId))));
    }

    [Fact]
    public async Task Animation_makes_a_video_of_the_pages_with_ffmpeg()
    {
        var project = new GameBookProject();
        project.Pages.Add(new Page { Label = "one", Contents = { new PageContent { Dialogue = "はじまり" } } });
        project.Pages.Add(new Page { Label = "two", Dialogue = "おしまい" });
        var sources = NarrativeSource.FromProject(project);
        var output = Path.Combine(_folder.FullName, "book.mp4");

        Assert.Equal(["1. one", "2. two"], sources.Select(source => source.DisplayName));
        // Two sources at 1.5 seconds each give a video of about 3 seconds.
        await AnimationGenerator.GenerateAsync(sources, output, secondsPerSource: 1.5);

        var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", output])
        {
            RedirectStandardOutput = true
        })!;
        // ffprobe prints only the duration. It is parsed with the invariant culture so a decimal
        // point reads the same on every system.
        var duration = double.Parse((await probe.StandardOutput.ReadToEndAsync()).Trim(), CultureInfo.InvariantCulture);
        Assert.InRange(duration, 2.9, 3.2);

        // Texts of the same length drawn as boxes would give the same frame: the glyphs must differ.
        byte[] Frame(string at)
        {
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-ss", at, "-i", output, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", "-"])
            {
                RedirectStandardOutput = true
            })!;
            var frame = new MemoryStream();
            ffmpeg.StandardOutput.BaseStream.CopyTo(frame);
            ffmpeg.WaitForExit();
            return frame.ToArray();
        }

        // The frame at 0.5 s shows the first page and the frame at 2 s the second. At least 500
        // gray pixels must differ by more than 64.
        Assert.InRange(Frame("0.5").Zip(Frame("2")).Count(pixel => Math.Abs(pixel.First - pixel.Second) > 64), 500, int.MaxValue);
    }
}
