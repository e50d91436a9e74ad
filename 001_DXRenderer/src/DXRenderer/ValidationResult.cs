namespace DXRenderer;

/// <summary>
/// Result of validating a set of shader parameter values.
/// </summary>
public class ValidationResult
{
    /// <summary>
    /// Starts empty rather than null, so callers can add to it without checking.
    /// </summary>
    public Dictionary<string, float> Values { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// IsValid is set on its own and is not derived from Warnings.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// True as soon as one warning is added, whatever IsValid holds.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;
}
