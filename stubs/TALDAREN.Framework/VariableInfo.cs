// Stand-in for the maker's TALDAREN.Framework: a variable's tag, with only the members the library uses.
using System.Globalization;

namespace TALDAREN.Framework.Variable;

/// <summary>
/// Describes one variable: its name, the data type of its values and the scope of its cache.
/// </summary>
public class VariableInfo
{
    public VariableInfo(string name, Type dataType, VariableScopeType scopeType = VariableScopeType.App)
    {
        Name = name;
        DataType = dataType;
        ScopeType = scopeType;
    }

    public string Name { get; }

    public Type DataType { get; }

    public VariableScopeType ScopeType { get; }

    /// <summary>
    /// Converts text to the tag's data type; throws when the text does not convert.
    /// </summary>
    public object? ToValue(string? text)
    {
        return Convert.ChangeType(text, DataType, CultureInfo.InvariantCulture);
    }
}
