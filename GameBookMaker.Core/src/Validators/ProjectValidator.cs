/*
 * Checks a project for structural problems and collects every issue as an error or warning instead
 * of stopping at the first one. Project-wide rules run first: scene presence, duplicate Ids, title
 * and opening counts, and a dead_end ending. Then each scene's links, media, effect targets and
 * exits are checked. Last, a breadth-first walk from the start scene flags the scenes it cannot
 * reach. Id comparisons are ordinal, so "HP" and "hp" are different ids.
 */
using GameBookMaker.Core.Models;

namespace GameBookMaker.Core.Validators;

public static class ProjectValidator
{
    public static IReadOnlyList<ValidationIssue> Validate(GameBookProject project)
    {
        var issues = new List<ValidationIssue>();
        var sceneIds = project.Scenes.Select(scene => scene.Id).ToHashSet(StringComparer.Ordinal);
        var parameterIds = project.Parameters.Select(parameter => parameter.Id).ToHashSet(StringComparer.Ordinal);

        // With no scenes, only this error is returned and every later check is skipped.
        if (project.Scenes.Count == 0)
        {
            issues.Add(new ValidationIssue(ValidationSeverity.Error, "シーンがありません。"));
            return issues;
        }

        // Each duplicated Id is reported once, however many scenes share it.
        foreach (var duplicate in project.Scenes.GroupBy(scene => scene.Id, StringComparer.Ordinal).Where(group => group.Count() > 1))
        {
            issues.Add(new ValidationIssue(ValidationSeverity.Error, $"シーンIDが重複しています: {duplicate.Key}", duplicate.Key));
        }

        var titleCount = project.Scenes.Count(scene => scene.Role == SceneRole.Title);
        if (titleCount != 1)
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                "タイトル画面は必須で、1件だけ必要です。"));
        }

        var firstScene = project.Scenes.OrderBy(scene => scene.CardId).FirstOrDefault();
        // Scenes is non-empty here, so firstScene exists; the error also fires when the lowest
        // CardId is a title whose CardId is not 1, for example 0.
        if (firstScene?.Role != SceneRole.Title || firstScene.CardId != 1)
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                "1枚目はタイトル画面にしてください。",
                firstScene?.Id));
        }

        var openingCount = project.Scenes.Count(scene => scene.Role == SceneRole.Opening);
        if (openingCount != 1)
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                "オープニングシーンは1件にすると開始地点が明確になります。"));
        }

        // EndingType is compared ignoring case, so "Dead_End" also counts.
        if (!project.Scenes.Any(scene => scene.Role == SceneRole.Ending &&
            string.Equals(scene.EndingType, "dead_end", StringComparison.OrdinalIgnoreCase)))
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                "体力ゼロ用のエンディング(dead_end)が必要です。"));
        }

        foreach (var scene in project.Scenes)
        {
            if (string.IsNullOrWhiteSpace(scene.AuthorTitle))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    $"カードID {scene.CardId} にタイトルがありません。",
                    scene.Id));
            }

            // Each link target must be the Id of a scene in the project.
            foreach (var link in scene.Links())
            {
                if (!sceneIds.Contains(link.ToSceneId))
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Error,
                        $"{scene.AuthorTitle} の遷移先が存在しません: {link.ToSceneId}",
                        scene.Id));
                }
            }

            foreach (var attachment in scene.MediaAttachments)
            {
                if (string.IsNullOrWhiteSpace(attachment.SourcePath))
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Warning,
                        $"{scene.AuthorTitle} にパス未設定のメディア添付があります。",
                        scene.Id));
                }
            }

            var effects = scene.OnEnter
                .Concat(scene.OnExit)
                .Concat(scene.Choices.SelectMany(choice => choice.Effects))
                .Concat(scene.DiceCheck?.Tiers.SelectMany(tier => tier.Effects) ?? Enumerable.Empty<Effect>());

            foreach (var effect in effects)
            {
                // Effects with a blank Target are skipped; all others must name a parameter Id
                // exactly.
                if (!string.IsNullOrWhiteSpace(effect.Target) && !parameterIds.Contains(effect.Target))
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Error,
                        $"{scene.AuthorTitle} が未定義パラメータを参照しています: {effect.Target}",
                        scene.Id));
                }
            }

            if (scene.Role == SceneRole.Title && string.IsNullOrWhiteSpace(scene.DefaultNext))
            {
                issues.Add(new ValidationIssue(ValidationSeverity.Error, "タイトル画面の「はじまる」遷移先が未設定です。", scene.Id));
            }

            // Endings may have no links; any other scene without links gets a warning.
            if (scene.Role != SceneRole.Ending && !scene.Links().Any())
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    $"{scene.AuthorTitle} はエンディングではありませんが遷移先がありません。",
                    scene.Id));
            }
        }

        foreach (var scene in FindUnreachableScenes(project))
        {
            // dead_end endings are exempt, so one with no incoming link gives no warning.
            if (IsImplicitDeadEndScene(scene)) continue;

            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                $"{scene.AuthorTitle} は開始地点から到達できません。",
                scene.Id));
        }

        return issues;
    }

    private static IEnumerable<Scene> FindUnreachableScenes(GameBookProject project)
    {
        // TitleScene is used, with OpeningScene as the fallback when it is null; if both are null,
        // every scene is returned as unreachable.
        var startScene = project.TitleScene ?? project.OpeningScene;
        if (startScene is null)
        {
            return project.Scenes;
        }

        // DistinctBy keeps the first scene for each Id, so ToDictionary does not throw on
        // duplicates.
        var scenes = project.Scenes.DistinctBy(scene => scene.Id, StringComparer.Ordinal).ToDictionary(scene => scene.Id, StringComparer.Ordinal);
        var reached = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(startScene.Id);

        while (queue.Count > 0)
        {
            var sceneId = queue.Dequeue();
            // Adding to reached before expanding means a scene queued again through a cycle or by
            // two parents is expanded only once.
            if (!reached.Add(sceneId) || !scenes.TryGetValue(sceneId, out var scene))
            {
                continue;
            }

            foreach (var link in scene.Links())
            {
                if (scenes.ContainsKey(link.ToSceneId))
                {
                    queue.Enqueue(link.ToSceneId);
                }
            }
        }

        // A scene counts as reached when its Id was reached, so every scene that shares a reached
        // Id is excluded.
        return project.Scenes.Where(scene => !reached.Contains(scene.Id)).ToArray();
    }

    private static bool IsImplicitDeadEndScene(Scene scene) =>
        scene.Role == SceneRole.Ending &&
        string.Equals(scene.EndingType, "dead_end", StringComparison.OrdinalIgnoreCase);
}
