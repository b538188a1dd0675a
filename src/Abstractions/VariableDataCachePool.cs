/*
 * Keeps one VariableDataCache per string key and creates each cache on first request. New caches
 * get a logger factory from a service scope that the pool creates in its constructor and disposes
 * in Dispose. The default cache is created eagerly. An extension picks a cache from the clientId
 * cookie of the current HTTP request.
 */
using System.Collections.Concurrent;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// VariableDataCache 池对象
/// </summary>
public class VariableDataCachePool : ConcurrentDictionary<string, IVariableDataCache>
        , IVariableDataCachePool, IDisposable
{
    public const string DefaultKey = "default";
    /// <summary>
    /// 默认变量池，str 对应 "default"
    /// </summary>
    public IVariableDataCache Default { get; }
    public IServiceScope ServiceScope { get; }

    public VariableDataCachePool(IServiceScopeFactory serviceScopeFactory)
    {
        ServiceScope = serviceScopeFactory.CreateScope();
        // GetDataCacheDefault is virtual and called from the constructor, so an override runs
        // before any derived constructor body.
        Default = GetDataCacheDefault();
    }

    public void Dispose()
    {
        ServiceScope.Dispose();
    }
    /// <summary>
    /// 根据参数获取一个DataCache
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public IVariableDataCache GetDataCache(string key)
        => GetOrAdd(key, k =>
        {
            var loggerFactory = ServiceScope.ServiceProvider.GetRequiredService<ILoggerFactory>();
            return new VariableDataCache(k, loggerFactory);
        });

    /// <summary>
    /// 默认全局运行时Value
    /// </summary>
    /// <returns></returns>
    protected virtual IVariableDataCache GetDataCacheDefault()
        => GetDataCache(DefaultKey);

    public void ClearValue()
    {
        // ToList copies the current caches so the loop is not disturbed by concurrent additions;
        // only stored values are cleared, while channels and keys remain.
        foreach (IVariableDataCache cache in Values.ToList())
        {
            cache.Clear();
        }
    }
}

public static class VariableDataCachePoolExtensions
{
    public static IVariableDataCache? TryGetDataCacheForClientId(this IVariableDataCachePool pool)
    {
        // IHttpContextAccessor comes from the pool's own scope. A missing HttpContext, a missing
        // cookie or a blank value yields null; any other value creates the cache for that id if it
        // does not exist yet.
        var httpContextAccessor = pool.ServiceScope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        if (httpContextAccessor.HttpContext != null
           && httpContextAccessor.HttpContext.Request.Cookies.TryGetValue("clientId", out string? id)
           && !string.IsNullOrWhiteSpace(id))
        {
            return pool.GetDataCache(id);
        }
        return null;
    }
}
