/*
 * Settable IVariableValue built with object initializers; members left unset keep their defaults,
 * so Mode is ReadWrite and DataQuality is null.
 */
using TALDAREN.Framework.Variable;

namespace TALDAREN.Unit.RuntimeValue.Models;

/// <summary>
/// Plain <see cref="IVariableValue"/>.
/// </summary>
public class VariableValue : IVariableValue
{
    public VariableInfo? Tag { get; set; }

    public object? Value { get; set; }

    public DataQuality? DataQuality { get; set; }

    public DateTime UpdateTime { get; set; }

    public VariableConfig.ReadWriteMode Mode { get; set; }
}
