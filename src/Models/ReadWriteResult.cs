namespace TALDAREN.Unit.RuntimeValue.Models;

/// <summary>
/// Outcome of a read or write: its code, its content and the value checks by variable name.
/// </summary>
public class ReadWriteResult<T>
{
    public ReadWriteCodeResult Code { get; set; }

    public T? Content { get; set; }

    public IReadOnlyDictionary<string, VarValueCheckResult>? CheckResults { get; set; }
}
