/*
 * Searches a set of variable adapters for tag metadata, tag names and the adapter that serves a
 * given variable. Name-based lookups read each adapter's SupportVariables. The predicate searches
 * enumerate VariableLookup only on adapters whose lookup reports support, so the two kinds can
 * give different answers for the same adapters.
 */
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// IVariableSelector 扩展
/// </summary>
public static class VariableFindExtensions
{
    /// <summary>
    /// 获取全部标签名对映关系
    /// </summary>
    /// <param name="adapters"></param>
    /// <returns></returns>
    public static IReadOnlyDictionary<string, VariableInfo> GetTagMap(this IEnumerable<IVariableAdapter> adapters)
    {
        // Later adapters win: if two list the same name, the last GetTag result is kept. Names
        // whose GetTag returns null are left out.
        Dictionary<string, VariableInfo> dic = new Dictionary<string, VariableInfo>();
        foreach (IVariableAdapter adapter in adapters)
        {
            foreach (string item in adapter.SupportVariables)
            {
                VariableInfo? variable = adapter.GetTag(item);
                if (variable != null)
                {
                    dic[item] = variable;
                }
            }
        }
        return dic;
    }
    /// <summary>
    /// 获取全部标签名
    /// </summary>
    /// <param name="adapters"></param>
    /// <returns></returns>
    public static IEnumerable<string> GetTagNames(this IEnumerable<IVariableAdapter> adapters)
    {
        // Distinct uses default string equality, so names that differ only in case are both kept.
        return adapters.SelectMany(x => x.SupportVariables).Distinct();
    }

    /// <summary>
    /// 按名称查询
    /// </summary>
    /// <param name="adapters"></param>
    /// <param name="name"></param>
    /// <param name="comparison"></param>
    /// <returns></returns>
    public static VariableInfo? FindTag(this IEnumerable<IVariableAdapter> adapters
        , string name
        , StringComparison comparison = StringComparison.CurrentCulture)
    {
        // The default CurrentCulture comparison is case-sensitive; pass an ordinal or ignore-case
        // comparison to change the matching.
        return adapters.FindTag(x => x.Name.Equals(name, comparison));
    }
    /// <summary>
    /// 获取找到的第一个Tag
    /// </summary>
    /// <param name="adapters"></param>
    /// <returns></returns>
    public static VariableInfo? FindTag(this IEnumerable<IVariableAdapter> adapters)
    {
        // Returns the first tag of the first adapter whose lookup is supported and non-empty, or
        // null.
        return adapters.FindTag(_ => true);
    }

    /// <summary>
    /// Find first
    /// </summary>
    /// <param name="adapters"></param>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public static VariableInfo? FindTag(this IEnumerable<IVariableAdapter> adapters, Func<VariableInfo, bool> predicate)
        => adapters.FindTags(predicate).FirstOrDefault();

    /// <summary>
    /// Find tags
    /// </summary>
    /// <param name="adapters"></param>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public static IEnumerable<VariableInfo> FindTags(this IEnumerable<IVariableAdapter> adapters, Func<VariableInfo, bool> predicate)
    {
        foreach (IVariableAdapter adapter in adapters)
        {
            // Adapters whose lookup is unsupported are skipped, even if they list variables in
            // SupportVariables.
            if (adapter.VariableLookup.Support)
            {
                // Enumeration is lazy and the predicate runs as results are pulled, so FindTag
                // stops at the first match without scanning further adapters.
                foreach (VariableInfo? item in from x in adapter.VariableLookup.Lookup() where predicate(x) select x)
                {
                    yield return item!;
                }
            }
        }
    }

    /// <summary>
    /// 根据名称查询适配器
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static IVariableAdapter? GetAdapterByName(this IEnumerable<IVariableAdapter> adapters, string name)
    {
        foreach (IVariableAdapter adapter in adapters)
        {
            // Ordinal, case-sensitive match; the first adapter with the name wins.
            if (adapter.Name == name)
            {
                return adapter;
            }
        }
        return null;
    }

    /// <summary>
    /// 根据变量查询适配器
    /// </summary>
    /// <param name="adapters"></param>
    /// <param name="variableName"></param>
    /// <returns></returns>
    public static IVariableAdapter? GetAdapterByVariable(this IEnumerable<IVariableAdapter> adapters, string variableName)
    {
        foreach (IVariableAdapter adapter in adapters)
        {
            // Returns the first adapter in sequence order whose SupportVariables contains the
            // name; IsSupports reuses this check.
            if (adapter.SupportVariables.Contains(variableName))
            {
                return adapter;
            }
        }
        return null;
    }

    /// <summary>
    /// 是否有适配器支持该变量
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static bool IsSupports(this IEnumerable<IVariableAdapter> adapters, string name)
    {
        return adapters.GetAdapterByVariable(name) != null;
    }

}
