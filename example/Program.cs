// Example: writes name=value pairs from the command line through an adapter group, prints the
// changes a channel on the default cache gets, then reads the names back.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.RuntimeValue.Example;

// Logging and the HTTP context accessor are registered; the pool resolves its services through a
// scope from this provider.
var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddHttpContextAccessor()
    .BuildServiceProvider();
using var pool = new VariableDataCachePool(services.GetRequiredService<IServiceScopeFactory>());
using var group = new VariableAdapterGroup("example") { new MemoryDevice(pool) };

// Completed by the first delivered change set.
var delivered = new TaskCompletionSource();
// A name with no earlier value prints (none) as its old value.
using var channel = pool.Default.CreateChannel("print", (changes, token) =>
{
    foreach (var change in changes.Changeds)
    {
        Console.WriteLine($"changed {change.Name}: {change.Old?.Value ?? "(none)"} -> {change.New.Value}");
    }
    delivered.TrySetResult();
    return Task.CompletedTask;
});

// Splits at the first '=' only, so a=b=c writes b=c to a; an argument without '=' writes null, and
// a repeated name makes ToDictionary throw.
var pairs = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => (object)pair.ElementAtOrDefault(1)!);
var written = await group.WriteVariableAsync(pairs, CancellationToken.None);
Console.WriteLine($"write: {written.Code}");
// Waits for a change set or one second, whichever comes first, so the program still ends if none
// arrives.
await Task.WhenAny(delivered.Task, Task.Delay(TimeSpan.FromSeconds(1)));

var read = await group.ReadVariableAsync(pairs.Keys.ToList());
foreach (var value in read.Content!)
{
    Console.WriteLine($"read {value.Key} = {value.Value.Value} ({value.Value.DataQuality})");
}
Console.WriteLine($"read: {read.Code}");
