namespace TALDAREN.Unit.RuntimeValue;

/// <summary>
/// Adapter names; GetAdapterByName matches them with ordinal, case-sensitive equality, so spelling
/// and case must agree.
/// </summary>
public static class KnowsVariableAdapterNames
{
    /// <summary>
    /// 根目录名
    /// </summary>
    public const string RootName = "root";
    /// <summary>
    /// 变量适配器名
    /// </summary>
    public const string SysteName = "system";
    /// <summary>
    /// 内置变量适配器名
    /// </summary>
    public const string InnerName = "inner";
    /// <summary>
    /// 物联网变量适配器名
    /// </summary>
    public const string SiotName = "siot";
    /// <summary>
    /// 虚拟IO变量适配器名
    /// </summary>
    public const string IoMapName = "iomap";
    /// <summary>
    /// 表达式变量适配器名
    /// </summary>
    public const string ExpressionName = "expression";
}
