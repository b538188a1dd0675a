/*
 * Wraps an async function as an IVariableChannelListener. RunAsync hands the event args and
 * cancellation token straight to that function and returns its task unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TALDAREN.Unit.RuntimeValue.Abstractions
{
    public class DelegateVariableChannelListener : IVariableChannelListener
    {
        public DelegateVariableChannelListener(Func<TagChangedEventArgs, CancellationToken, Task> runFunc)
        {
            RunFunc = runFunc;
        }

        public Func<TagChangedEventArgs, CancellationToken, Task> RunFunc { get; }

        public Task RunAsync(TagChangedEventArgs args, CancellationToken token)
        {
            return RunFunc.Invoke(args, token);
        }
    }
}
