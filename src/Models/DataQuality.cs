namespace TALDAREN.Unit.RuntimeValue.Models;

/// <summary>
/// Quality of a variable's value; only <see cref="Good"/> values are cached on write.
/// </summary>
public enum DataQuality
{
    Good,
    Failed,
    Uncertain
}
