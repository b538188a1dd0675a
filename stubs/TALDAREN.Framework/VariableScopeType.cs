// Stand-in for the maker's TALDAREN.Framework: the scopes the library routes values by.
namespace TALDAREN.Framework.Variable;

/// <summary>
/// Where a variable's values are cached: once for the app, or per client.
/// </summary>
public enum VariableScopeType
{
    App,
    Client
}
