/*
 * Checks what a write through an adapter does beyond the device: which values reach the default
 * cache or a client cache, how they are converted to the tag's type, what change sets are raised,
 * and how the single-variable read and write calls shape their results. Each test builds a fresh
 * pool from TestHost and a MemoryAdapter with the tags it needs.
 */
using TALDAREN.Unit.RuntimeValue.Models;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.MemoryAdapter;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.TestHost;

namespace TALDAREN.Unit.RuntimeValue.Abstractions.Tests;

public class AdapterWriteTests
{
    [Fact]
    public async Task Write_ReachesAdapter_CachesConvertedValue_AndRaisesOneChange()
    {
        var pool = NewPool();
        var adapter = new MemoryAdapter("device", pool, Speed, Temperature);
        var recorder = new Recorder();
        using var channel = pool.Default.CreateChannel("test", recorder.Run);
        // Seeds an old value so the raised change carries a non-null Old.
        pool.Default.UnsafeAddOrReplace("temperature", new VariableValue { Value = 1.5 });

        var result = await adapter.WriteVariableAsync(Values(("temperature", 5)), CancellationToken.None);

        Assert.Equal(ReadWriteCodeResult.Ok, result.Code);
        // The int 5 reaches the device unconverted, but it is cached as the double 5.0 that the
        // temperature tag declares.
        Assert.Equal(5, adapter.Values["temperature"]);
        Assert.Equal(5.0, pool.Default.GetEntity("temperature")!.Value);
        await recorder.WaitFor(1);
        var change = Assert.Single(Assert.Single(recorder.Got).Changeds);
        // The single change goes from 1.5 to 5.0.
        Assert.Equal((1.5, 5.0), (change.Old.Value, change.New.Value));
    }

    [Fact]
    public async Task Write_CachesOnlyGoodConvertibleKnownNotifiedValues_AndEmptyWriteSkipsAdapter()
    {
        var pool = NewPool();
        var position = new TALDAREN.Framework.Variable.VariableInfo("position", typeof(int));
        var adapter = new MemoryAdapter("device", pool, Speed, Temperature, Label, position);
        // Speed answers Failed, so it is written to the device but not cached.
        adapter.Qualities["speed"] = DataQuality.Failed;

        // Of the five values, speed is Failed, "hot" does not convert to double, unknown has no
        // tag, and position is Good but not in the notify list, which leaves only label cached;
        // the device still receives all five.
        await adapter.WriteVariableAsync(
            Values(("speed", 1), ("temperature", "hot"), ("label", "a"), ("unknown", 2), ("position", 3)),
            null, ["speed", "temperature", "label", "unknown"]);

        Assert.Equal(["label"], pool.Default.Raws.Keys);
        Assert.Equal(5, adapter.Values.Count);

        // An empty write returns Success without calling the device, so the write count stays at
        // one.
        var empty = await adapter.WriteVariableAsync(Values(), CancellationToken.None);
        Assert.Equal(ReadWriteCodeResult.Success, empty.Code);
        Assert.Equal(1, adapter.Writes);
    }

    [Fact]
    public async Task Write_ClientTag_GoesToCookieClientCache_AndIsSkippedWithoutCookie()
    {
        var pool = NewPool();
        var adapter = new MemoryAdapter("device", pool, Mode);

        // Mode is a Client-scope tag; with no clientId cookie its value is dropped and no client
        // cache is created.
        SetClientCookie(pool, null);
        await adapter.WriteVariableAsync(Values(("mode", "auto")), CancellationToken.None);
        Assert.Equal(["default"], pool.Keys);
        Assert.Empty(pool.Default.Raws);

        // With the cookie set, the value lands in the cache keyed by that client id and not in the
        // default cache.
        SetClientCookie(pool, "browser_2");
        await adapter.WriteVariableAsync(Values(("mode", "manual")), CancellationToken.None);
        Assert.Equal("manual", pool.GetDataCache("browser_2").GetEntity("mode")!.Value);
        Assert.Empty(pool.Default.Raws);
    }

    [Fact]
    public async Task SingleVariable_ReadAndWrite_ReturnValueOrQualityWithBatchCode()
    {
        var pool = NewPool();
        var adapter = new MemoryAdapter("device", pool, Speed, Label);
        adapter.Qualities["label"] = DataQuality.Uncertain;

        // The single-name forms return the batch code, with that name's quality or value as
        // Content.
        var written = await adapter.WriteVariableAsync("speed", 4);
        var uncertain = await adapter.WriteVariableAsync("label", "x");
        var read = await adapter.ReadVariableAsync("speed");

        Assert.Equal((ReadWriteCodeResult.Ok, DataQuality.Good), (written.Code, written.Content));
        Assert.Equal(DataQuality.Uncertain, uncertain.Content);
        Assert.Equal((ReadWriteCodeResult.Ok, (object?)4), (read.Code, read.Content!.Value));
    }
}
