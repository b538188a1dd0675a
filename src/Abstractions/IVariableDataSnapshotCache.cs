/*
 * History contract: AddValue appends a value per name. Reads pick a value by time point, by offset
 * back from the newest, or the last one, or list recent values by span or by count. Snapshots map
 * every name to its value, and entries are trimmed by CountLimit and TimeSpanLimit.
 */
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// History of variable values, trimmed by count and time; see <see cref="VariableDataSnapshotCache"/>.
/// </summary>
public interface IVariableDataSnapshotCache
{
    int CountLimit { get; }

    TimeSpan TimeSpanLimit { get; }

    VariableInfo? GetInfo(string name);

    void AddValue(string name, IVariableValue? value);

    object? GetValue(string name, DateTime timePoint);

    object? GetValue(string name, int offsetPoint);

    object? GetLastValue(string name);

    List<KeyValuePair<DateTime, object?>> GetValues(string name, TimeSpan relativeTimeSpan);

    List<KeyValuePair<DateTime, object?>> GetValues(string name, int count);

    Dictionary<string, object?> GetSnapshot(DateTime timePoint);

    Dictionary<string, object?> GetLatestSnapshot();

    void Clear();
}
