// Stand-in for the maker's TALDAREN.Framework: the lookup of an adapter's tags.
namespace TALDAREN.Framework.Variable;

/// <summary>
/// Lists the tags a source knows, when it supports listing them.
/// </summary>
public interface IVariableLookup
{
    bool Support { get; }

    IEnumerable<VariableInfo> Lookup();
}
