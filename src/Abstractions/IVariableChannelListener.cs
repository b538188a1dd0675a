namespace TALDAREN.Unit.RuntimeValue.Abstractions;

/// <summary>
/// Receives the change sets a <see cref="VariableChannel"/> delivers.
/// </summary>
public interface IVariableChannelListener
{
    Task RunAsync(TagChangedEventArgs args, CancellationToken token);
}
