using Microsoft.Extensions.DependencyInjection;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// Hands out one <see cref="IVariableDataCache"/> per key; see <see cref="VariableDataCachePool"/>.
/// </summary>
public interface IVariableDataCachePool
{
    IVariableDataCache Default { get; }

    IServiceScope ServiceScope { get; }

    IVariableDataCache GetDataCache(string key);

    void ClearValue();
}
