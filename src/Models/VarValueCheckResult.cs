namespace TALDAREN.Unit.RuntimeValue.Models;

/// <summary>
/// Result of checking one variable's value, reported in <see cref="ReadWriteResult{T}.CheckResults"/>.
/// </summary>
public class VarValueCheckResult
{
}
