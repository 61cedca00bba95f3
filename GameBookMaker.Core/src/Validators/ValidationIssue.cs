/*
 * Immutable result of one validation check; SceneId stays null for project-wide issues such as the
 * title count.
 */
namespace GameBookMaker.Core.Validators;

public sealed class ValidationIssue
{
    public ValidationIssue(ValidationSeverity severity, string message, string? sceneId = null)
    {
        Severity = severity;
        Message = message;
        SceneId = sceneId;
    }

    public ValidationSeverity Severity { get; }

    public string Message { get; }

    public string? SceneId { get; }
}
