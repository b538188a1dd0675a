namespace TALDAREN.Unit.RuntimeValue.Models;

/// <summary>
/// Code of a read or write.
/// </summary>
public enum ReadWriteCodeResult
{
    Success,
    Ok,
    Error,
    DenyError,
    NoInit,
    Unknown
}
