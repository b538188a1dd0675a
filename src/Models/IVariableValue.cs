using TALDAREN.Framework.Variable;

namespace TALDAREN.Unit.RuntimeValue.Models;

/// <summary>
/// A variable's value with its tag, quality, update time and access mode.
/// </summary>
public interface IVariableValue
{
    VariableInfo? Tag { get; }

    object? Value { get; }

    DataQuality? DataQuality { get; }

    DateTime UpdateTime { get; }

    VariableConfig.ReadWriteMode Mode { get; }
}
