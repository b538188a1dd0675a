/*
 * Cache contract: values by name behind a reader-writer lock, plus registered channels and a
 * TagChanged event that receive change sets. Read, Write and their async forms run an action over
 * the dictionary. EntryReadLock and EntryWriteLock return handles that are held until disposed, so
 * several calls can share one lock. RaiseTagChanged hands a change set to the listeners.
 */
using Microsoft.Extensions.Logging;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// Cache of variable values that raises change events to its channels; see <see cref="VariableDataCache"/>.
/// </summary>
public interface IVariableDataCache
{
    string Key { get; }

    ILoggerFactory LoggerFactory { get; }

    ReaderWriterLockSlim Locker { get; }

    IEnumerable<VariableChannel> VariableChannels { get; }

    event EventHandler<TagChangedEventArgs>? TagChanged;

    IReadOnlyDictionary<string, IVariableValue> Raws { get; }

    void RegistVariableChannel(VariableChannel channel);

    void UnRegistVariableChannel(VariableChannel channel);

    void ClearVariableChannel();

    void RaiseTagChanged(TagChangedEventArgs args);

    IVariableValue? GetEntity(string name);

    void Clear();

    void Read(Action<IReadOnlyDictionary<string, IVariableValue>> action);

    Task ReadAsync(Func<IReadOnlyDictionary<string, IVariableValue>, Task> action);

    void Write(Action<IDictionary<string, IVariableValue>> action);

    Task WriteAsync(Func<IDictionary<string, IVariableValue>, Task> action);

    IDisposable EntryReadLock();

    IDisposable EntryWriteLock();

    void UnsafeActionRaw(Action<IDictionary<string, IVariableValue>>? rawAction);

    void UnsafeAddOrReplace(string key, IVariableValue value);
}
