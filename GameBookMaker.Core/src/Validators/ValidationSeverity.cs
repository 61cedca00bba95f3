/*
 * Severity levels a validation issue carries: an error or a warning.
 */
namespace GameBookMaker.Core.Validators;

public enum ValidationSeverity
{
    Error,
    Warning
}
