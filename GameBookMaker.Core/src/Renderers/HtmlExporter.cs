/*
 * Turns a project into a single HTML page and can write it to disk as index.html. Render writes
 * the head and inline styles, then one article per scene in CardId order, each with the anchor
 * scene-{CardId}. Links between scenes are stored as scene Ids, so RenderSceneLink finds the
 * target scene and turns its Id into that CardId anchor. Dice checks, choices and the fallback
 * DefaultNext link appear under the scene text, and all author text is HTML-encoded.
 */
using System.Text;
using GameBookMaker.Core.Interpreter;
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Renderers;

public static class HtmlExporter
{
    public static string Export(GameBookProject project, string outputDirectory)
    {
        // The directory is created first so the write does not fail when the output folder is new;
        // the file is UTF-8 with no byte order mark.
        Directory.CreateDirectory(outputDirectory);
        File.WriteAllText(Path.Combine(outputDirectory, "index.html"), Render(project), new UTF8Encoding(false));
        return Path.Combine(outputDirectory, "index.html");
    }

    public static string Render(GameBookProject project)
    {
        var html = new StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"ja\"><head><meta charset=\"utf-8\">");
        html.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        html.AppendLine($"<title>{Escape(project.Meta.Title)}</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:'Yu Gothic UI','Hiragino Kaku Gothic ProN','Hiragino Kaku Gothic Pro','Hiragino Sans',sans-serif;line-height:1.8;margin:0;background:#f7f4ee;color:#1f2933}");
        html.AppendLine("main{max-width:860px;margin:0 auto;padding:40px 24px}article{background:#fff;border:1px solid #ddd6c8;border-radius:8px;padding:24px;margin:0 0 20px}h1{font-size:28px}h2{font-size:20px;margin:0 0 12px}.meta{color:#68737d;font-size:13px}.links a{display:inline-block;margin:6px 8px 0 0;color:#0f5d66}.dice{background:#eef7f5;border-left:4px solid #16857b;padding:10px 14px;margin:16px 0}.ending{border-color:#b95c5c}");
        html.AppendLine("</style></head><body><main>");
        html.AppendLine($"<h1>{Escape(project.Meta.Title)}</h1>");
        html.AppendLine($"<p class=\"meta\">{Escape(project.Meta.Author)}</p>");

        // CardId order sets the reading order, and each article id and each link built by
        // RenderSceneLink use this same CardId.
        foreach (var scene in project.Scenes.OrderBy(scene => scene.CardId))
        {
            var sceneClass = scene.Role == SceneRole.Ending ? " class=\"ending\"" : "";
            html.AppendLine($"<article id=\"scene-{scene.CardId}\"{sceneClass}>");
            html.AppendLine($"<h2>{scene.CardId}. {Escape(scene.DisplayTitleOrAuthorTitle())}</h2>");
            // Encoding runs before newlines become <br>, so the inserted tags are not escaped
            // themselves.
            html.AppendLine($"<p>{Escape(scene.Body).Replace("\n", "<br>")}</p>");

            if (scene.DiceCheck is not null)
            {
                // Tiers are matched by the ids "success" and "failure"; if either is missing, its
                // Next is null and the link renders as the 未設定 placeholder.
                var success = scene.DiceCheck.Tiers.FirstOrDefault(tier => tier.Id == "success");
                var failure = scene.DiceCheck.Tiers.FirstOrDefault(tier => tier.Id == "failure");
                html.AppendLine("<div class=\"dice\">");
                html.AppendLine($"2d6で 合計が {scene.DiceCheck.BaseTarget} {FormatComparator(scene.DiceCheck)}なら成功。成功率: {DiceEngine.FormatSuccessRate(scene.DiceCheck)}<br>");
                html.AppendLine($"成功: {RenderSceneLink(project, success?.Next)} / 失敗: {RenderSceneLink(project, failure?.Next)}");
                html.AppendLine("</div>");
            }

            // When a scene has any choice, its DefaultNext is not rendered.
            if (scene.Choices.Count > 0)
            {
                html.AppendLine("<p class=\"links\">");
                foreach (var choice in scene.Choices)
                {
                    html.AppendLine($"{Escape(choice.Label)}: {RenderSceneLink(project, choice.Next)} ");
                }
                html.AppendLine("</p>");
            }
            else if (!string.IsNullOrWhiteSpace(scene.DefaultNext))
            {
                html.AppendLine($"<p class=\"links\">{RenderSceneLink(project, scene.DefaultNext)}</p>");
            }

            html.AppendLine("</article>");
        }

        html.AppendLine("</main></body></html>");
        return html.ToString();
    }

    private static string RenderSceneLink(GameBookProject project, string? sceneId)
    {
        // Matches by Id, not CardId; a null or unknown id gives the 未設定 span instead of a link.
        var target = project.Scenes.FirstOrDefault(candidate => candidate.Id == sceneId);
        return target is null ? "<span>未設定</span>" : $"<a href=\"#scene-{target.CardId}\">{target.CardId}へ</a>";
    }

    /// <summary>
    /// Comparator values not listed here fall back to 以上; for example, BaseTarget 8 with OrAbove
    /// renders "合計が 8 以上なら成功".
    /// </summary>
    private static string FormatComparator(DiceCheck check) => check.Comparator switch
    {
        DiceComparator.OrAbove => "以上",
        DiceComparator.LessThan => "未満",
        DiceComparator.LessOrEqual => "以下",
        _ => "以上"
    };

    private static string Escape(string value) => System.Net.WebUtility.HtmlEncode(value);
}

internal static class SceneDisplayExtensions
{
    /// <summary>
    /// Falls back to AuthorTitle when DisplayTitle is null, empty or whitespace.
    /// </summary>
    public static string DisplayTitleOrAuthorTitle(this Scene scene) =>
        string.IsNullOrWhiteSpace(scene.DisplayTitle) ? scene.AuthorTitle : scene.DisplayTitle;
}
