/*
 * Contract shared by device adapters and groups: each has a name, the set of variable names it
 * supports, a tag and an access mode per name, batch reads that return a value per name, and batch
 * writes that return a quality per name. The two write overloads differ only in argument order.
 * Changes raised elsewhere are pushed in through ReceivedTagChangedAsync.
 */
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// Reads and writes the variables it supports; implemented by device adapters and by
/// <see cref="VariableAdapterGroup"/>.
/// </summary>
public interface IVariableAdapter : IDisposable
{
    string Name { get; }

    IReadOnlySet<string> SupportVariables { get; }

    IVariableLookup VariableLookup { get; }

    VariableInfo? GetTag(string name);

    VariableConfig.ReadWriteMode? GetReadWriteMode(string name);

    Task<ReadWriteResult<IReadOnlyDictionary<string, IVariableValue>>> ReadVariableAsync(
        IReadOnlyList<string> names, Guid? traceId = null, CancellationToken token = default);

    Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> WriteVariableAsync(
        IReadOnlyDictionary<string, object?> variables,
        CancellationToken token = default,
        IEnumerable<string>? notifyVariables = null,
        Guid? traceId = null);

    /// <summary>
    /// When notifyVariables is given, AdapterWriteTests expects only the listed names to reach the
    /// cache.
    /// </summary>
    Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> WriteVariableAsync(
        IReadOnlyDictionary<string, object?> variables,
        Guid? traceId = null,
        IEnumerable<string>? notifyVariables = null,
        bool force = false,
        CancellationToken token = default);

    Task ReceivedTagChangedAsync(object sender, TagChangedEventArgs args);
}
