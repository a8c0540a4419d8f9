/*
 * Carries a validation outcome as a pass flag and an optional message, built by two factory
 * methods.
 */
namespace Jaldeno.Core.Logic;

public class ValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Success leaves ErrorMessage null, so IsValid is the field to test.
    /// </summary>
    public static ValidationResult Success() => new() { IsValid = true };
    public static ValidationResult Fail(string message) => new() { IsValid = false, ErrorMessage = message };
}
