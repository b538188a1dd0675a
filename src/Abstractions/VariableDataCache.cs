/*
 * Holds one keyed store of variable values guarded by a reader-writer lock, and fans out change
 * events to registered channels on a background loop. Writers update the dictionary through Write,
 * WriteAsync or the WriteAndNotify extension, then call RaiseTagChanged, which queues the event on
 * an unbounded single-reader channel. A long-running task reads that channel and hands each event
 * to every VariableChannel in the handler map. It logs failures per channel, so one failing
 * listener does not stop delivery to the rest. Channels join either through RegistVariableChannel
 * or by subscribing to TagChanged, and both paths share the same handler-keyed map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using TALDAREN.Unit.RuntimeValue.Models;

using Microsoft.Extensions.Logging;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// 变量数据缓存
/// </summary>
public class VariableDataCache : IVariableDataCache
{
    /// <summary>
    /// List kept alongside the handler map for the VariableChannels property; only
    /// RegistVariableChannel, UnRegistVariableChannel and ClearVariableChannel change it.
    /// </summary>
    private readonly List<VariableChannel> variableChannels = new();
    /// <summary>
    /// Consumer loop started in the constructor; it loops forever and nothing in this class awaits
    /// or stops it.
    /// </summary>
    private readonly Task task;
    /// <summary>
    /// Event queue between RaiseTagChanged callers and the single consumer loop.
    /// </summary>
    private readonly Channel<TagChangedEventArgs> channel;
    private readonly ILogger logger;
    /// <summary>
    /// id
    /// </summary>
    public string Key { get; }
    /// <summary>
    /// 日志
    /// </summary>
    public ILoggerFactory LoggerFactory { get; }

    /// <summary>
    /// Current variable values by name; Clear, Read, ReadAsync, Write and WriteAsync take Locker
    /// around access, while GetEntity and the Unsafe methods touch it directly.
    /// </summary>
    private readonly Dictionary<string, IVariableValue> raws = new();

    public ReaderWriterLockSlim Locker { get; } = new();
    /// <summary>
    /// Maps each handler delegate to its channel; the consumer loop enumerates it, which a
    /// ConcurrentDictionary allows while other threads add or remove entries.
    /// </summary>
    private readonly ConcurrentDictionary<EventHandler<TagChangedEventArgs>, VariableChannel> tagChangedEvents = new();
    /// <summary>
    /// 从构造函数中获取
    /// </summary>
    /// <param name="key"></param>
    /// <param name="loggerFactory"></param>
    public VariableDataCache(string key, ILoggerFactory loggerFactory)
    {
        Key = key;
        logger = loggerFactory.CreateLogger<VariableDataCache>();
        LoggerFactory = loggerFactory;
        // SingleReader matches the one consumer loop in HandleEventFunc.
        channel = Channel.CreateUnbounded<TagChangedEventArgs>(new UnboundedChannelOptions()
        {
            SingleReader = true
        });
        // LongRunning gives the delegate its own thread only until its first incomplete await,
        // because HandleEventFunc is async; after that the loop continues on pool threads.
        task = Task.Factory.StartNew(HandleEventFunc, this, TaskCreationOptions.LongRunning);
    }

    public IEnumerable<VariableChannel> VariableChannels => variableChannels;

    public event EventHandler<TagChangedEventArgs>? TagChanged
    {
        add
        {
            if (value == null) return;
            logger.LogTrace("was += variable channel handler {sc}", Environment.StackTrace);
            //推荐使用完整名字
            string name = string.Empty;
            // Names the channel after the subscribing method, for example MyApp.Panel.Init_482913;
            // the random six-digit suffix (100000 to 999999) keeps subscriptions from one method
            // apart but can repeat.
            if (new StackTrace(1).GetFrame(0)?.GetMethod() is { } method)
            {
                name = $"{method.DeclaringType?.FullName}.{method.Name}_{Random.Shared.Next(100000, 999999)}";
            }
            // The listener calls the handler synchronously with this cache as sender and ignores
            // the cancellation token.
            DelegateVariableChannelListener listener = new DelegateVariableChannelListener(async (args, cancellationToken) =>
            {
                value(this, args);

                await Task.CompletedTask;
            });

            // Keyed by the delegate, so adding an equal delegate again disposes its old channel
            // and replaces it instead of subscribing twice; channels made here are not added to
            // variableChannels.
            _ = tagChangedEvents.AddOrUpdate(value
                , _ =>
                {
                    ILogger<VariableChannel> log = LoggerFactory.CreateLogger<VariableChannel>();
                    return new VariableChannel(name, listener, log);
                }
                , (_, old) =>
                {
                    old.Dispose();
                    ILogger<VariableChannel> log = LoggerFactory.CreateLogger<VariableChannel>();
                    return new VariableChannel(name, listener, log);
                }
                );
        }
        remove
        {
            if (value == null) return;
            // Removal needs a delegate equal to the one added; an unknown handler is ignored.
            if (tagChangedEvents.TryRemove(value, out VariableChannel? variableChannel))
            {
                variableChannel.Dispose();
            }
        }
    }

    public IReadOnlyDictionary<string, IVariableValue> Raws => raws;

    public void RegistVariableChannel(VariableChannel channel)
    {
        // Channels are keyed by their Handler, so a second channel with the same Handler replaces
        // the first in the map, disposes it and logs a warning.
        _ = tagChangedEvents.AddOrUpdate(channel.Handler, channel, (k, old) =>
         {
             logger.LogWarning("{name} was replaced variable channel handler {sc}", channel.Name, Environment.StackTrace);
             old.Dispose();
             return channel;
         });
        logger.LogTrace("{name} was add variable channel handler  {sc}", channel.Name, Environment.StackTrace);
        variableChannels.Add(channel);
    }

    public void UnRegistVariableChannel(VariableChannel channel)
    {
        // The map entry for channel.Handler is removed and disposed even if it is another instance
        // than the one passed; the list removal below runs either way.
        if (tagChangedEvents.TryRemove(channel.Handler, out VariableChannel? variableChannel))
        {
            logger.LogTrace("{name} was removed variable channel handler", channel.Name);
            variableChannel.Dispose();
        }
        else
        {
            logger.LogWarning("{name} was removed variable channel handler fail", channel.Name);
        }

        variableChannels.Remove(channel);
    }

    public void ClearVariableChannel()
    {
        // Disposes every mapped channel, including those added through TagChanged, then empties
        // both collections; variable values are untouched.
        foreach (KeyValuePair<EventHandler<TagChangedEventArgs>, VariableChannel> channel in tagChangedEvents)
        {
            channel.Value.Dispose();
        }
        tagChangedEvents.Clear();
        variableChannels.Clear();
        logger.LogInformation("Was clean variable channel");
    }

    public void RaiseTagChanged(TagChangedEventArgs args)
    {
        // The channel is unbounded, so the write normally completes at once; if it does not, the
        // caller blocks, so this method returns only after the event is queued.
        ValueTask valueTask = channel.Writer.WriteAsync(args);
        if (!valueTask.IsCompleted)
        {
            valueTask.AsTask().GetAwaiter().GetResult();
        }
    }

    private async Task HandleEventFunc(object? state)
    {
        // Only the reader is taken from the state; the handler map and logger are read from this
        // instance.
        ChannelReader<TagChangedEventArgs> reader = ((VariableDataCache)state!).channel.Reader;

        TagChangedEventArgs? lastArgs = default;
        while (true)
        {
            // Timing starts before the read, so the logged duration includes time spent waiting
            // for an event as well as the fan-out.
            long start = Stopwatch.GetTimestamp();
            {
                try
                {
                    TagChangedEventArgs args = await reader.ReadAsync();
                    lastArgs = args;
                    foreach (KeyValuePair<EventHandler<TagChangedEventArgs>, VariableChannel> item in tagChangedEvents)
                    {
                        try
                        {
                            // Each channel receives the same args object; a throw here is logged
                            // and the loop moves on to the next channel.
                            item.Value.DangerousAddEvent(args);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "When handing with {name} fail", item.Value.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed read is logged and the loop tries again straight away.
                    logger.LogError(ex, "HandleEventFunc");
                }
            }
            {
                long now = Stopwatch.GetTimestamp();
                // Skipped until the first event arrives; after that it logs the most recent trace
                // id, even when this pass failed.
                if (lastArgs != null)
                {
                    logger.LogTrace(
                        $"All push [{lastArgs.TraceId}] Used time {TimeSpan.FromTicks(now - start)}, channel {tagChangedEvents.Count}");
                }
            }
        }
    }

    /// <summary>
    /// 根据name查询
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public IVariableValue? GetEntity(string name)
    {
        // Returns null when the name is absent; no lock is taken here.
        _ = raws.TryGetValue(name, out IVariableValue? value);
        return value;
    }

    /// <summary>
    /// 清空
    /// </summary>
    public void Clear()
    {
        // Removes only the values; registered channels stay.
        Locker.EnterWriteLock();
        try
        {
            raws.Clear();
        }
        finally
        {
            Locker.ExitWriteLock();
        }
    }

    /// <summary>
    /// Several Read calls can run at once, and the action sees the live dictionary rather than a
    /// copy. Calling Write or another lock method from inside the action throws, because the lock
    /// is created without recursion support.
    /// </summary>
    public void Read(Action<IReadOnlyDictionary<string, IVariableValue>> action)
    {
        Locker.EnterReadLock();
        try
        {
            action.Invoke(raws);
        }
        finally
        {
            Locker.ExitReadLock();
        }
    }
    /// <summary>
    /// Runs synchronously despite the async signature; the returned task is already complete when
    /// the method returns.
    /// </summary>
    public async Task ReadAsync(Func<IReadOnlyDictionary<string, IVariableValue>, Task> action)
    {
        Locker.EnterReadLock();
        try
        {
            // The lock is held by this thread, so the action is waited for here: an await could
            // resume on another thread, which cannot release it.
            action.Invoke(raws).GetAwaiter().GetResult();
        }
        finally
        {
            Locker.ExitReadLock();
        }
    }
    /// <summary>
    /// Exclusive access: blocks until all readers and writers have left, and the action edits the
    /// live dictionary.
    /// </summary>
    public void Write(Action<IDictionary<string, IVariableValue>> action)
    {
        Locker.EnterWriteLock();
        try
        {
            action.Invoke(raws);
        }
        finally
        {
            Locker.ExitWriteLock();
        }
    }
    public async Task WriteAsync(Func<IDictionary<string, IVariableValue>, Task> action)
    {
        Locker.EnterWriteLock();
        try
        {
            // The lock is held by this thread, so the action is waited for here: an await could
            // resume on another thread, which cannot release it.
            action.Invoke(raws).GetAwaiter().GetResult();
        }
        finally
        {
            Locker.ExitWriteLock();
        }
    }

    /// <summary>
    /// Hold the returned object in a using block and dispose it exactly once on the thread that
    /// entered; exiting a lock that the thread does not hold throws.
    /// </summary>
    public IDisposable EntryReadLock()
    {
        Locker.EnterReadLock();
        return new DisposableObject(() => Locker.ExitReadLock());
    }
    public IDisposable EntryWriteLock()
    {
        Locker.EnterWriteLock();
        return new DisposableObject(() => Locker.ExitWriteLock());
    }
    /// <summary>
    /// Runs the action on the dictionary without Locker, and a null action does nothing; combine it
    /// with EntryWriteLock when other threads may use the cache.
    /// </summary>
    public void UnsafeActionRaw(Action<IDictionary<string, IVariableValue>>? rawAction)
    {
        rawAction?.Invoke(raws);
    }

    /// <summary>
    /// Inserts or overwrites the entry without locking and without raising TagChanged.
    /// </summary>
    public void UnsafeAddOrReplace(string key, IVariableValue value)
    {
        raws[key] = value;
    }


    /// <summary>
    /// Runs the given action on every Dispose call, with no guard against repeats.
    /// </summary>
    internal sealed class DisposableObject : IDisposable
    {
        public DisposableObject(Action disposed)
        {
            Disposed = disposed;
        }

        public Action Disposed { get; }

        public void Dispose()
        {
            Disposed();
        }
    }
}

public static class VariableDataCacheExtensions
{
    /// <summary>
    /// Wraps the delegate in a DelegateVariableChannelListener and defers to the overload below.
    /// </summary>
    public static IDisposable CreateChannel(this IVariableDataCache cache
        , string name
        , Func<TagChangedEventArgs, CancellationToken, Task> func
        , ILogger<VariableChannel>? logger = null
        , bool waitListener = true
        , TimeSpan? timeout = default
        , bool continueCaptureContext = false
        , IReadOnlySet<string>? variableFilter = null)
    {
        return cache.CreateChannel(name
            , new DelegateVariableChannelListener(func)
            , logger
            , waitListener
            , timeout
            , continueCaptureContext
            , variableFilter
            );
    }
    /// <summary>
    /// The channel is registered before it is returned, and the caller keeps it as the IDisposable;
    /// the logger falls back to one from the cache's factory.
    /// </summary>
    public static IDisposable CreateChannel(this IVariableDataCache cache
        , string name
        , IVariableChannelListener channelListener
        , ILogger<VariableChannel>? logger = null
        , bool waitListener = true
        , TimeSpan? timeout = default
        , bool continueCaptureContext = false
        , IReadOnlySet<string>? variableFilter = null)
    {
        logger ??= cache.LoggerFactory.CreateLogger<VariableChannel>();
        VariableChannel channel = new VariableChannel(name
            , channelListener
            , logger
            , waitListener
            , timeout
            , continueCaptureContext
            , variableFilter
            );
        cache.RegistVariableChannel(channel);
        return channel;
    }
    /// <summary>
    /// Example: the map holds a=1 and datas holds a=2 and b=5; the event lists (a, 1, 2) and (b,
    /// null, 5), and the map ends with a=2 and b=5. All entries are written under one write lock,
    /// and the single event is raised after the lock is released. now defaults to local time from
    /// DateTime.Now.
    /// </summary>
    public static void WriteAndNotify(this IVariableDataCache dataCache, IReadOnlyDictionary<string, IVariableValue> datas, IVariableAdapter adapter
        , DateTime? now = null, IReadOnlyDictionary<string, object>? features = null)
    {
        now ??= DateTime.Now;
        List<TagValueChanged> changeds = new List<TagValueChanged>();
        dataCache.Write(map =>
        {
            foreach (var data in datas)
            {
                // old stays null when the key is new.
                _ = map.TryGetValue(data.Key, out var old);
                changeds.Add(new TagValueChanged(data.Key, old, data.Value));
                map[data.Key] = data.Value;
            }
        });
        dataCache.RaiseTagChanged(new TagChangedEventArgs(changeds, adapter, now.Value, features));
    }
}
