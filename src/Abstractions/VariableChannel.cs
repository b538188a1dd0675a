/*
 * Queues variable-change events in an unbounded channel and hands them, one change set at a time,
 * to one listener on a background loop that the constructor starts. Producers call
 * OnVariableChanged or DangerousAddEvent, which never block. For each set, the loop can narrow it
 * to VariableFilter, runs the listener with an optional timeout token, awaits it only when
 * WaitListener is set, and logs duration and failures. Dispose cancels the token source and
 * completes the writer, which ends the loop, and the loop disposes the source on exit.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Diagnostics;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;
public class VariableChannel : IDisposable
{
    #region Static Field
    /// <summary>
    /// Shared by all instances; Interlocked.Increment gives each constructor a distinct number even
    /// when they run concurrently.
    /// </summary>
    private static ulong index;
    #endregion

    #region Field And Property
    private readonly Channel<TagChangedEventArgs> channel;
    private readonly Task task;
    private readonly CancellationTokenSource tokenSource;
    public IReadOnlySet<string> VariableFilter { get; }

    public string Name { get; }

    public TimeSpan? Timeout { get; }

    public ILogger<VariableChannel> Logger { get; }

    public bool WaitListener { get; }

    public IVariableChannelListener ChannelListener { get; }

    /// <summary>
    /// Events queued but not yet taken by the loop.
    /// </summary>
    public int Length => channel.Reader.Count;
    public bool ContinueCaptureContext { get; }
    #endregion

    #region Port
    internal EventHandler<TagChangedEventArgs> Handler { get; }

    public Task Task => task;

    public ChannelReader<TagChangedEventArgs> Reader => channel.Reader;
    #endregion
    public VariableChannel(
        string name,
        IVariableChannelListener channelListener,
        ILogger<VariableChannel> logger,
        bool waitListener = true,
        TimeSpan? timeout = null, bool continueCaptureContext = false, IReadOnlySet<string> variableFilter = null
        )
    {
        // Unbounded, so writes never wait for capacity, and a slow listener lets the queue grow
        // without limit.
        channel = Channel.CreateUnbounded<TagChangedEventArgs>();
        ChannelListener = channelListener;
        tokenSource = new CancellationTokenSource();
        WaitListener = waitListener;
        Name = name;
        Logger = logger;
        Timeout = timeout;
        ContinueCaptureContext = continueCaptureContext;
        VariableFilter = variableFilter;
        var currentIndex = Interlocked.Increment(ref index);
        Handler = (_, __) =>
        {
            _ = currentIndex;
        };
        // StartNew with an async delegate returns a task of a task; Unwrap makes Task complete
        // only when HandlerAsync's loops end.
        task = Task.Factory.StartNew(HandlerAsync, this, TaskCreationOptions.LongRunning).Unwrap();
    }

    private async Task HandlerAsync(object state)
    {
        var sender = (VariableChannel)state;
        var tokenSource = sender.tokenSource;

        var waitListener = sender.WaitListener;
        var timeout = sender.Timeout;
#pragma warning disable S1481
        var name = sender.Name;
#pragma warning restore S1481
        var logger = sender.Logger;
        var continueCaptureContext = sender.ContinueCaptureContext;
        var variableFilter = sender.VariableFilter;
        // After an unexpected exception other than cancellation, the outer loop starts reading
        // again, so one bad event does not stop the channel.
        while (!tokenSource.IsCancellationRequested)
        {
            try
            {
                while (!tokenSource.IsCancellationRequested)
                {
                    // After Dispose, the cancelled token makes this wait throw
                    // OperationCanceledException.
                    var args = await Reader.ReadAsync(tokenSource.Token);
                    if (args is not null)
                    {
                        if (variableFilter is not null)
                        {
                            // Keeps only changes whose Name is in the filter; a set that ends up
                            // empty is still passed to the listener.
                            args = new TagChangedEventArgs(args.Changeds.Where(x => variableFilter.Contains(x.Name)).ToList(), args.VariableAdapter, args.Time, args.Features);
                        }
                        var stopwatch = Stopwatch.StartNew();
                        logger.LogTrace("{name} start {traceId} with {count} changes", name, args.TraceId, args.Changeds.Count);

                        var channelToken = CancellationToken.None;
                        CancellationTokenSource timeoutCheckToken = null;

                        if (timeout is not null)
                        {
                            // The timer starts here, so the timeout runs from just before the
                            // listener call.
                            timeoutCheckToken = new CancellationTokenSource(timeout.Value);
                            channelToken = timeoutCheckToken.Token;
                        }
                        try
                        {
                            var task = ChannelListener.RunAsync(args, channelToken);
                            // Without waiting, the loop takes the next event at once, so listener
                            // runs may overlap, and faults the task raises after returning are not
                            // caught here.
                            if (waitListener)
                            {
                                await task.ConfigureAwait(continueCaptureContext);
                            }
                        }
                        // A listener cancelled by its timeout is logged like any other failure,
                        // and the loop goes on with the next change set.
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "{name} exception {traceId}", name, args.TraceId);
                        }
                        finally
                        {
                            // Runs whether the listener succeeded or threw. Runs over 1000 ms are
                            // logged at Warning. A listener not waited for may still run, so its
                            // timeout source is left to its timer.
                            logger.Log(stopwatch.ElapsedMilliseconds > 1000 ? LogLevel.Warning : LogLevel.Trace, "{name} end {traceId} with {elapsed}ms", name, args.TraceId, stopwatch.ElapsedMilliseconds);
                            if (waitListener)
                                timeoutCheckToken?.Dispose();
                        }

                    }
                }
            }
            catch (OperationCanceledException) when (tokenSource.IsCancellationRequested)
            {
                // Dispose cancelled the pending read; the loop conditions now end both loops.
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{name} outter exception", name);
            }
        }
        logger.LogInformation("{name} exit the vairable channel", name);
        tokenSource.Dispose();
    }

    public void DangerousAddEvent(TagChangedEventArgs args)
    {
        // After Dispose completes the writer, TryWrite returns false and the event is dropped.
        _ = channel.Writer.TryWrite(args);
    }

    public void OnVariableChanged(object sender, TagChangedEventArgs args)
    {
        // Has the EventHandler signature so it can be subscribed to change events; the sender is
        // not used.
        _ = channel.Writer.TryWrite(args);
    }

    public void Dispose()
    {
        try
        {
            // Cancelling first ends the pending ReadAsync by cancellation, which the loop treats
            // as a normal exit.
            tokenSource.Cancel();
            _ = channel.Writer.TryComplete(null);
        }
        catch (Exception)
        {
        }
    }

}
