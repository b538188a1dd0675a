/*
 * Checks the pool and a single cache: the pool hands out one cache per key, ClearValue empties
 * every cache, and the client cache follows the clientId cookie. It also checks that values
 * written through each lock entry point read back and that Clear empties the cache.
 */
using TALDAREN.Unit.RuntimeValue.Models;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.TestHost;

namespace TALDAREN.Unit.RuntimeValue.Abstractions.Tests;

public class CacheTests
{
    [Fact]
    public void Pool_HandsOutOneCachePerKey_ClearsValues_AndFollowsClientCookie()
    {
        var pool = NewPool();
        var other = pool.GetDataCache("other");
        pool.Default.UnsafeAddOrReplace("a", new VariableValue { Value = 1 });
        other.UnsafeAddOrReplace("b", new VariableValue { Value = 2 });

        // The default cache is the one stored under DefaultKey.
        Assert.Same(pool.GetDataCache(VariableDataCachePool.DefaultKey), pool.Default);
        Assert.Same(other, pool.GetDataCache("other"));

        // ClearValue empties both caches, not just the default one.
        pool.ClearValue();
        Assert.Empty(pool.Default.Raws);
        Assert.Empty(other.Raws);

        SetClientCookie(pool, null);
        // With no cookie there is no client cache.
        Assert.Null(pool.TryGetDataCacheForClientId());
        SetClientCookie(pool, "desktop_7");
        Assert.Same(pool.GetDataCache("desktop_7"), pool.TryGetDataCacheForClientId());
    }

    [Fact]
    public async Task Cache_ValuesWrittenAreReadBackUnderTheLock_AndClearEmpties()
    {
        var cache = NewPool().GetDataCache("c");

        cache.Write(map => map["a"] = new VariableValue { Value = 1 });
        // The async actions resume on another thread; the lock must still be released.
        await cache.WriteAsync(async map =>
        {
            await Task.Delay(10).ConfigureAwait(false);
            map["b"] = new VariableValue { Value = 2 };
        });
        // Under the write lock, c is added and a is removed.
        using (cache.EntryWriteLock())
        {
            cache.UnsafeAddOrReplace("c", new VariableValue { Value = 3 });
            cache.UnsafeActionRaw(map => map.Remove("a"));
        }

        var read = "";
        cache.Read(map => read = string.Join(",", map.Keys.Order()));
        await cache.ReadAsync(async map =>
        {
            await Task.Delay(10).ConfigureAwait(false);
            read += "|" + map["b"].Value;
        });
        using (cache.EntryReadLock())
        {
            read += "|" + cache.GetEntity("c")!.Value + "|" + cache.Raws.Count;
        }
        // Expected trace: keys b and c, then b's value 2, then c's value 3 and a count of 2.
        Assert.Equal("b,c|2|3|2", read);

        cache.Clear();
        Assert.Empty(cache.Raws);
    }
}
