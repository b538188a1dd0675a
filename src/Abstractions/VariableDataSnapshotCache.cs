/*
 * Records a timestamped history of values per variable name. Callers can read the latest value, a
 * value some entries back, the value in force at a given time, or a range. Each AddValue stamps
 * the value with the current UTC time in the name's SortedList, then trims the list by count and
 * by age. This happens under a lock on that name's unit, which every read also takes. Time points
 * passed in are compared against these UTC keys, so they should be UTC too.
 */
using System.Collections.Concurrent;

using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// 变量数据快照缓存单元
/// </summary>
public class VariableDataSnapshotCacheUnit
{
    /// <summary>
    /// 名称
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// 变量信息
    /// </summary>
    public VariableInfo Info { get; init; }

    /// <summary>
    /// 按时间点存储的值
    /// </summary>
    public SortedList<DateTime, object?> TimedData { get; init; }

    /// <summary>
    /// 最后更新时间
    /// </summary>
    public DateTime LastUpdateTime { get; set; }

    /// <summary>
    /// LastUpdateTime starts at creation time, and AddValue moves it to each insertion.
    /// </summary>
    public VariableDataSnapshotCacheUnit(string name, VariableInfo info)
    {
        Name = name;
        Info = info;
        TimedData = new SortedList<DateTime, object?>();
        LastUpdateTime = DateTime.UtcNow;
    }
}

/// <summary>
/// 变量数据快照缓存
/// </summary>
public class VariableDataSnapshotCache : IVariableDataSnapshotCache
{
    /// <summary>
    /// One unit per variable name; each unit's list is guarded by locking the unit object.
    /// </summary>
    private readonly ConcurrentDictionary<string, VariableDataSnapshotCacheUnit> _cache = new();
    private readonly int _countLimit;
    private readonly TimeSpan _timeLimit;
    public int CountLimit => _countLimit;
    public TimeSpan TimeSpanLimit => _timeLimit;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="timeLimit">时间限制</param>
    /// <param name="countLimit">数量限制</param>
    public VariableDataSnapshotCache(TimeSpan timeLimit, int countLimit)
    {
        _timeLimit = timeLimit;
        _countLimit = countLimit;
    }

    /// <summary>
    /// 获取变量信息
    /// </summary>
    /// <param name="name">变量名称</param>
    /// <returns>变量信息</returns>
    public VariableInfo? GetInfo(string name)
    {
        if (_cache.TryGetValue(name, out var unit)) return unit.Info;
        return null;
    }

    /// <summary>
    /// 添加数据到缓存
    /// </summary>
    /// <param name="name">变量名称</param>
    /// <param name="value">值</param>
    public void AddValue(string name, IVariableValue? value)
    {
        // Values without a Tag are dropped, since the Tag becomes the unit's Info.
        if (value == null || value.Tag == null) return;

        var now = DateTime.UtcNow;
        // Info comes from the first value seen for the name and is not updated by later ones.
        var unit = _cache.GetOrAdd(name, _ => new VariableDataSnapshotCacheUnit(name, value.Tag));

        // Inside the lock the value is stored under key now; two adds within the same clock tick
        // share a key, so the later one overwrites the earlier.
        lock (unit)
        {
            // 添加新数据
            unit.TimedData[now] = value.Value;
            unit.LastUpdateTime = now;

            // 清理过期数据
            TrimValues(unit.TimedData);
        }
    }

    /// <summary>
    /// 根据时间点获取最近的值
    /// </summary>
    /// <param name="name">变量名称</param>
    /// <param name="timePoint">时间点</param>
    /// <returns>值</returns>
    public object? GetValue(string name, DateTime timePoint)
    {
        if (_cache.TryGetValue(name, out var unit))
        {
            lock (unit)
            {
                return GetValueAtTimePoint(unit.TimedData, timePoint);
            }
        }
        return null;
    }

    /// <summary>
    /// 获取距离现在一定偏移点位置的值
    /// </summary>
    /// <param name="name">变量名称</param>
    /// <param name="offsetPoint">偏移点位置（0表示最新，1表示倒数第二新）</param>
    /// <returns>值</returns>
    public object? GetValue(string name, int offsetPoint)
    {
        // Negative offsets return null, and so do offsets past the oldest entry.
        if (offsetPoint < 0) return null;

        if (_cache.TryGetValue(name, out var unit))
        {
            lock (unit)
            {
                return GetValueAtOffsetPoint(unit.TimedData, offsetPoint);
            }
        }
        return null;
    }

    /// <summary>
    /// 获取最新值
    /// </summary>
    /// <param name="name">变量名称</param>
    /// <returns>最新值</returns>
    public object? GetLastValue(string name)
    {
        return GetValue(name, 0);
    }

    /// <summary>
    /// 获取名称的一定时间跨度的所有值从旧到新
    /// </summary>
    /// <param name="name">变量名称</param>
    /// <param name="relativeTimeSpan">相对时间跨度</param>
    /// <returns>值的列表</returns>
    public List<KeyValuePair<DateTime, object?>> GetValues(string name, TimeSpan relativeTimeSpan)
    {
        // The cutoff is UtcNow minus the span; the list comes back newest first, and the entry in
        // force at the cutoff is restamped to the cutoff.
        var timePoint = DateTime.UtcNow - relativeTimeSpan;

        if (_cache.TryGetValue(name, out var unit))
        {
            lock (unit)
            {
                return GetValuesToTimePoint(unit.TimedData, timePoint);
            }
        }
        return [];
    }

    /// <summary>
    /// 获取最近的N条数据
    /// </summary>
    /// <param name="name">变量名称</param>
    /// <param name="count">数量</param>
    /// <returns>值的列表</returns>
    public List<KeyValuePair<DateTime, object?>> GetValues(string name, int count)
    {
        if (count <= 0) return [];

        if (_cache.TryGetValue(name, out var unit))
        {
            lock (unit)
            {
                // A count of 3 becomes offset 2, which yields the three newest entries, newest
                // first.
                return GetValuesToOffsetPoint(unit.TimedData, count - 1);
            }
        }
        return [];
    }

    /// <summary>
    /// 获取多个变量在指定时间点的快照
    /// </summary>
    /// <param name="timePoint">时间点</param>
    /// <returns>快照字典</returns>
    public Dictionary<string, object?> GetSnapshot(DateTime timePoint)
    {
        var result = new Dictionary<string, object?>();

        foreach (var kvp in _cache)
        {
            var unit = kvp.Value;
            // Units are locked one at a time, so the names are not read at a single instant; a
            // name with no entry at or before timePoint maps to null.
            lock (unit)
            {
                result[kvp.Key] = GetValueAtTimePoint(unit.TimedData, timePoint);
            }
        }

        return result;
    }

    /// <summary>
    /// 获取多个变量的最新快照
    /// </summary>
    /// <returns>快照字典</returns>
    public Dictionary<string, object?> GetLatestSnapshot()
    {
        var result = new Dictionary<string, object?>();
        foreach (var kvp in _cache)
        {
            var unit = kvp.Value;
            lock (unit)
            {
                // Offset 0 is the newest value; a unit emptied by trimming maps to null.
                result[kvp.Key] = GetValueAtOffsetPoint(unit.TimedData, 0);
            }
        }

        return result;
    }

    /// <summary>
    /// 清除缓存
    /// </summary>
    public void Clear()
    {
        // Drops all units, including their Info.
        _cache.Clear();
    }

    #region 私有方法
    /// <summary>
    /// 获取指定偏移点位置的值
    /// </summary>
    /// <param name="list">数据列表</param>
    /// <param name="offsetPoint">偏移点位置</param>
    /// <returns>值</returns>
    private object? GetValueAtOffsetPoint(SortedList<DateTime, object?> list, int offsetPoint)
    {
        // 计算实际索引
        var index = list.Count - 1 - offsetPoint;
        // Example: Count 3 with offset 1 gives index 1, the second newest; offset 3 gives -1 and
        // returns null.
        if (index < 0) return null;

        return list[list.Keys[index]];
    }

    /// <summary>
    /// 获取距离现在一定偏移点位置之前的所有数据
    /// </summary>
    /// <param name="list">数据列表</param>
    /// <param name="offsetPoint">偏移点位置</param>
    /// <returns>值的列表</returns>
    private List<KeyValuePair<DateTime, object?>> GetValuesToOffsetPoint(SortedList<DateTime, object?> list, int offsetPoint)
    {
        List<KeyValuePair<DateTime, object?>> result = new List<KeyValuePair<DateTime, object?>>();

        // 计算起始索引
        var startIndex = list.Count - 1 - offsetPoint;
        // Clamping to 0 returns the whole list when the offset reaches past the oldest entry.
        startIndex = startIndex >= 0 ? startIndex : 0;
        for (var i = list.Count - 1; i >= startIndex; i--)
        {
            var k = list.Keys[i];
            result.Add(new KeyValuePair<DateTime, object?>(k, list[k]));
        }

        return result;
    }

    /// <summary>
    /// 获取指定时间点的值
    /// </summary>
    /// <param name="list">数据列表</param>
    /// <param name="timePoint">时间点</param>
    /// <returns>值</returns>
    private object? GetValueAtTimePoint(SortedList<DateTime, object?> list, DateTime timePoint)
    {
        // Example: with keys 10:00, 10:05 and 10:08, a timePoint of 10:06 returns the 10:05 value;
        // a timePoint before 10:00 returns null.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (list.Keys[i] <= timePoint)
            {
                return list[list.Keys[i]];
            }
        }

        return null;
    }

    /// <summary>
    /// 获取到指定时间点的所有数据
    /// </summary>
    /// <param name="list">数据列表</param>
    /// <param name="timePoint">时间点</param>
    /// <returns>值的列表</returns>
    private List<KeyValuePair<DateTime, object?>> GetValuesToTimePoint(SortedList<DateTime, object?> list, DateTime timePoint)
    {
        List<KeyValuePair<DateTime, object?>> result = [];
        // Example: keys 10:00 a, 10:05 b, 10:08 c and cutoff 10:06 give (10:08, c), (10:06, b).
        // Entries after the cutoff keep their keys, the one in force at the cutoff is restamped to
        // it, and the scan stops. If every entry is newer than the cutoff, all are returned
        // unchanged.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (list.Keys[i] > timePoint)
            {
                var k = list.Keys[i];
                result.Add(new KeyValuePair<DateTime, object?>(k, list[k]));
            }
            else
            {
                var k = list.Keys[i];
                result.Add(new KeyValuePair<DateTime, object?>(timePoint, list[k]));
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// 清理过期数据
    /// </summary>
    /// <param name="list">数据列表</param>
    private void TrimValues(SortedList<DateTime, object?> list)
    {
        // 按数量限制清理
        while (list.Count > 0 && list.Count > _countLimit)
        {
            // Count trimming runs first: with a limit of 3 and four entries, the oldest is
            // removed. A limit of zero or below empties the list, including the value just added.
            list.RemoveAt(0);
        }

        // 按时间限制清理
        var now = DateTime.UtcNow;
        // Example: a limit of 10 s and now 12:00:10 give a threshold of 12:00:00; entries strictly
        // older are removed from the front, where the oldest keys sit.
        var threshold = now - _timeLimit;
        while (list.Count > 0 && list.Keys[0] < threshold)
        {
            list.RemoveAt(0);
        }
    }
    #endregion
}
