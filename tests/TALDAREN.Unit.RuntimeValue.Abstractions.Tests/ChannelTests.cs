/*
 * Checks change delivery from a cache to its listeners. Channels and TagChanged handlers both get
 * each write's change set in write order. A listener that overruns its channel timeout is
 * cancelled and still receives later changes. A channel's variable filter limits the names it
 * sees, and removed handlers or channels get nothing more.
 */
using TALDAREN.Unit.RuntimeValue.Models;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.MemoryAdapter;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.TestHost;

namespace TALDAREN.Unit.RuntimeValue.Abstractions.Tests;

public class ChannelTests
{
    [Fact]
    public async Task ChannelAndTagChangedHandler_GetEachChangeSetInOrder()
    {
        var pool = NewPool();
        var adapter = new MemoryAdapter("device", pool, Speed);
        var viaChannel = new Recorder();
        var viaEvent = new Recorder();
        using var channel = pool.Default.CreateChannel("test", viaChannel.Run);
        // The returned task is discarded; Recorder.Run completes synchronously.
        pool.Default.TagChanged += (_, args) => viaEvent.Run(args, default);

        await adapter.WriteVariableAsync(Values(("speed", 1)), CancellationToken.None);
        await adapter.WriteVariableAsync(Values(("speed", 2)), CancellationToken.None);

        // Two writes give two change sets, each with only speed.
        await Task.WhenAll(viaChannel.WaitFor(2), viaEvent.WaitFor(2));
        Assert.Equal(["speed=1", "speed=2"], viaChannel.Seen());
        Assert.Equal(["speed=1", "speed=2"], viaEvent.Seen());
    }

    [Fact]
    public async Task ListenerOverrunningTimeout_IsCancelled_AndStillGetsLaterChanges()
    {
        var pool = NewPool();
        var adapter = new MemoryAdapter("device", pool, Speed);
        var recorder = new Recorder();
        // The listener never ends on its own, so the second change set can only arrive after the
        // timeout has cancelled the first run.
        using var channel = pool.Default.CreateChannel("slow", async (args, token) =>
        {
            await recorder.Run(args, token);
            // Ends only when the token is cancelled, which the 100 ms timeout does.
            await Task.Delay(Timeout.Infinite, token);
        }, timeout: TimeSpan.FromMilliseconds(100));

        await adapter.WriteVariableAsync(Values(("speed", 1)), CancellationToken.None);
        await adapter.WriteVariableAsync(Values(("speed", 2)), CancellationToken.None);

        await recorder.WaitFor(2);
        Assert.Equal(["speed=1", "speed=2"], recorder.Seen());
    }

    [Fact]
    public async Task Filter_LeavesListedNames_AndRemovedListenersGetNothingMore()
    {
        var pool = NewPool();
        var cache = pool.Default;
        var adapter = new MemoryAdapter("device", pool, Speed, Label);
        var filtered = new Recorder();
        var viaEvent = new Recorder();
        var unregistered = new Recorder();
        var witness = new Recorder();
        // Filtered to speed, so a write of speed and label reaches it with only speed.
        cache.CreateChannel("filtered", filtered.Run, variableFilter: new HashSet<string> { "speed" });
        EventHandler<TagChangedEventArgs> handler = (_, args) => viaEvent.Run(args, default);
        cache.TagChanged += handler;
        // Cast because UnRegistVariableChannel takes the concrete VariableChannel.
        var channel = (VariableChannel)cache.CreateChannel("unregistered", unregistered.Run);
        cache.CreateChannel("witness", witness.Run);

        await adapter.WriteVariableAsync(Values(("speed", 1), ("label", "a")), CancellationToken.None);
        await Task.WhenAll(filtered.WaitFor(1), viaEvent.WaitFor(1), unregistered.WaitFor(1), witness.WaitFor(1));
        Assert.Equal(["speed=1"], filtered.Seen());

        cache.TagChanged -= handler;
        cache.UnRegistVariableChannel(channel);
        await adapter.WriteVariableAsync(Values(("speed", 2)), CancellationToken.None);
        // After the removals, only filtered and witness see the second write; waiting on them
        // shows that it was delivered.
        await Task.WhenAll(filtered.WaitFor(2), witness.WaitFor(2));

        // With every channel cleared, the third write reaches none, and the 200 ms pause gives a
        // late delivery time to show up.
        cache.ClearVariableChannel();
        await adapter.WriteVariableAsync(Values(("speed", 3)), CancellationToken.None);
        await Task.Delay(200);
        // The handler and the unregistered channel counted one set each; filtered and witness
        // counted two.
        Assert.Equal((1, 1, 2, 2), (viaEvent.Got.Count, unregistered.Got.Count, filtered.Got.Count, witness.Got.Count));
    }
}
