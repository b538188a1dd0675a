/*
 * Shared test helpers. MemoryAdapter is an in-memory KnowsVariableAdapter with qualities set per
 * name and with counters that show what reached the device. Recorder collects delivered change
 * sets and completes waits once a count is reached. TestHost builds a pool over a provider with
 * logging and an HTTP context accessor, sets the request's clientId cookie and builds write
 * batches.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions.Tests;

/// <summary>
/// In-memory device adapter standing in for real hardware in the tests: it keeps what is written
/// and answers each written name with Good, or with the quality set in <see cref="Qualities"/>.
/// </summary>
public sealed class MemoryAdapter : KnowsVariableAdapter, IVariableLookup
{
    /// <summary>
    /// Tests compare these tags by reference with Assert.Same, so they must stay single static
    /// instances.
    /// </summary>
    public static readonly VariableInfo Speed = new("speed", typeof(int));
    public static readonly VariableInfo Temperature = new("temperature", typeof(double));
    public static readonly VariableInfo Label = new("label", typeof(string));
    /// <summary>
    /// Client scope sends writes of mode to a per-client cache.
    /// </summary>
    public static readonly VariableInfo Mode = new("mode", typeof(string), VariableScopeType.Client);

    public MemoryAdapter(string name, IVariableDataCachePool pool, params VariableInfo[] tags) : base(tags, pool)
    {
        Name = name;
    }

    public override string Name { get; }

    public Dictionary<string, object?> Values { get; } = new();

    /// <summary>
    /// The quality reported per name on write and read; names missing here are Good.
    /// </summary>
    public Dictionary<string, DataQuality> Qualities { get; } = new();

    public List<TagChangedEventArgs> Received { get; } = new();

    /// <summary>
    /// Counts the batches that reach OnWriteVariableAsync.
    /// </summary>
    public int Writes { get; private set; }

    public bool Disposed { get; private set; }

    public bool LookupSupport { get; set; } = true;

    /// <summary>
    /// With LookupSupport false, the adapter reports the no-support lookup instead of itself.
    /// </summary>
    public override IVariableLookup VariableLookup => LookupSupport ? this : NoSupportVariableLookup.Instance;

    public bool Support => true;

    public IEnumerable<VariableInfo> Lookup() => Variables;

    public override VariableInfo? GetTag(string name) => DicVariables.GetValueOrDefault(name);

    /// <summary>
    /// Names outside its tags have no mode.
    /// </summary>
    public override VariableConfig.ReadWriteMode? GetReadWriteMode(string name)
        => DicVariables.ContainsKey(name) ? VariableConfig.ReadWriteMode.ReadWrite : null;

    public override Task<ReadWriteResult<IReadOnlyDictionary<string, IVariableValue>>> ReadVariableAsync(
        IReadOnlyList<string> names, Guid? traceId = null, CancellationToken token = default)
    {
        // Unlike MemoryDevice, it sets no UpdateTime, so that stays at its default.
        return Task.FromResult(new ReadWriteResult<IReadOnlyDictionary<string, IVariableValue>>
        {
            Code = ReadWriteCodeResult.Ok,
            Content = names.ToDictionary(n => n, n => (IVariableValue)new VariableValue
            {
                Tag = GetTag(n),
                Value = Values.GetValueOrDefault(n),
                DataQuality = Qualities.GetValueOrDefault(n, DataQuality.Good),
            }),
        });
    }

    protected override Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> OnWriteVariableAsync(
        IReadOnlyDictionary<string, object?> variables, Guid? traceId = null, bool force = false,
        CancellationToken token = default)
    {
        Writes++;
        foreach (var item in variables)
        {
            Values[item.Key] = item.Value;
        }
        return Task.FromResult(new ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>
        {
            Code = ReadWriteCodeResult.Ok,
            Content = variables.ToDictionary(x => x.Key, x => (DataQuality?)Qualities.GetValueOrDefault(x.Key, DataQuality.Good)),
        });
    }

    /// <summary>
    /// Keeps each args received, so GroupTests can check that the group forwarded it.
    /// </summary>
    protected override Task OnReceivedTagChangedAsync(object sender, TagChangedEventArgs args)
    {
        Received.Add(args);
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        Disposed = true;
    }
}

/// <summary>
/// Records the change sets a listener gets, and lets a test wait for a count of them.
/// </summary>
public sealed class Recorder
{
    /// <summary>
    /// Pending waits, each completed once Got reaches its count.
    /// </summary>
    private readonly List<(int Count, TaskCompletionSource Done)> waits = new();

    public List<TagChangedEventArgs> Got { get; } = new();

    public Task Run(TagChangedEventArgs args, CancellationToken token)
    {
        // Got is locked because listeners may run on other threads while a test waits or reads.
        lock (Got)
        {
            Got.Add(args);
            // Completes every wait whose count is now reached; completed entries stay in the list,
            // and TrySetResult ignores repeats.
            foreach (var wait in waits.Where(x => Got.Count >= x.Count))
            {
                wait.Done.TrySetResult();
            }
        }
        return Task.CompletedTask;
    }

    public Task WaitFor(int count)
    {
        // RunContinuationsAsynchronously keeps the waiting test from resuming inside Run while Got
        // is locked.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Got)
        {
            // If enough sets have already arrived, the wait completes at once.
            if (Got.Count >= count) done.TrySetResult();
            else waits.Add((count, done));
        }
        // Fails with a TimeoutException after five seconds instead of hanging the test.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Names and new values of each change set, in the order they arrived.
    /// </summary>
    public string[] Seen()
    {
        lock (Got)
        {
            // Each change set becomes name=value pairs joined by commas, for example speed=1.
            return Got.Select(a => string.Join(",", a.Changeds.Select(c => $"{c.Name}={c.New.Value}"))).ToArray();
        }
    }
}

public static class TestHost
{
    public static VariableDataCachePool NewPool()
    {
        // The HTTP context accessor is registered so SetClientCookie can set the request that the
        // pool sees.
        var services = new ServiceCollection().AddLogging().AddHttpContextAccessor().BuildServiceProvider();
        return new VariableDataCachePool(services.GetRequiredService<IServiceScopeFactory>());
    }

    /// <summary>
    /// Makes the current request carry the clientId cookie, or no cookie when null.
    /// </summary>
    public static void SetClientCookie(IVariableDataCachePool pool, string? clientId)
    {
        var context = new DefaultHttpContext();
        if (clientId != null)
        {
            context.Request.Headers.Cookie = "clientId=" + clientId;
        }
        // Sets the context on the accessor resolved from the pool's own scope.
        pool.ServiceScope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
    }

    /// <summary>
    /// Builds a write batch from name and value tuples; a repeated name throws.
    /// </summary>
    public static Dictionary<string, object?> Values(params (string Name, object? Value)[] values)
        => values.ToDictionary(x => x.Name, x => x.Value);
}
