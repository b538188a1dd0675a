// Stand-in for the maker's TALDAREN.Framework: holds the read/write mode the library uses.
namespace TALDAREN.Framework.Variable;

/// <summary>
/// Configuration of a variable.
/// </summary>
public class VariableConfig
{
    /// <summary>
    /// How a variable may be accessed.
    /// </summary>
    public enum ReadWriteMode
    {
        ReadWrite,
        Read,
        Write
    }
}
