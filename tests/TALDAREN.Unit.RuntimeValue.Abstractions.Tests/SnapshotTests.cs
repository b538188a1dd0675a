/*
 * Checks VariableDataSnapshotCache for one name. Values read back by time point and by offset from
 * the newest, lists by count or span come newest first, and snapshots return each name's value.
 * Entries are trimmed by count and by age.
 */
using TALDAREN.Unit.RuntimeValue.Models;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.MemoryAdapter;

namespace TALDAREN.Unit.RuntimeValue.Abstractions.Tests;

public class SnapshotTests
{
    private static void Add(VariableDataSnapshotCache cache, params int[] values)
    {
        foreach (var value in values)
        {
            cache.AddValue("speed", new VariableValue { Tag = Speed, Value = value });
            // The 2 ms pause gives each value a distinct time.
            Thread.Sleep(2);
        }
    }

    [Fact]
    public void Snapshot_ReturnsValuesByTimeAndOffset()
    {
        var cache = new VariableDataSnapshotCache(TimeSpan.FromMinutes(1), 10);
        // Before precedes every value, so nothing is found there; between falls after 1 and before
        // 2.
        var before = DateTime.UtcNow;
        Add(cache, 1);
        var between = DateTime.UtcNow;
        Add(cache, 2, 3);

        Assert.Same(Speed, cache.GetInfo("speed"));
        Assert.Equal(3, cache.GetLastValue("speed"));
        // Offset 0 is the newest value, 3, so offset 1 gives 2; offset 3 runs past the three
        // values, and a negative offset also gives null.
        Assert.Equal(2, cache.GetValue("speed", 1));
        Assert.Null(cache.GetValue("speed", 3));
        Assert.Null(cache.GetValue("speed", -1));
        Assert.Equal(1, cache.GetValue("speed", between));
        Assert.Null(cache.GetValue("speed", before));
        Assert.Equal([3, 2], cache.GetValues("speed", 2).Select(x => x.Value));
        Assert.Equal([3, 2, 1], cache.GetValues("speed", TimeSpan.FromMinutes(1)).Select(x => x.Value));
        Assert.Equal(1, cache.GetSnapshot(between)["speed"]);
        Assert.Equal(3, cache.GetLatestSnapshot()["speed"]);

        cache.Clear();
        Assert.Null(cache.GetLastValue("speed"));
    }

    [Fact]
    public void Snapshot_TrimsOldestByCountAndByTime()
    {
        var byCount = new VariableDataSnapshotCache(TimeSpan.FromMinutes(1), 2);
        Add(byCount, 1, 2, 3);
        // Count limit 2 drops the oldest of the three.
        Assert.Equal([3, 2], byCount.GetValues("speed", 10).Select(x => x.Value));

        var byTime = new VariableDataSnapshotCache(TimeSpan.FromMilliseconds(50), 10);
        Add(byTime, 1);
        // The sleep outlasts the 50 ms limit, so 1 is aged out once 2 is added.
        Thread.Sleep(100);
        Add(byTime, 2);
        Assert.Equal([2], byTime.GetValues("speed", 10).Select(x => x.Value));
    }
}
