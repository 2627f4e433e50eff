/*
 * Wraps an asynchronous delegate that takes a string as an ICommand that will not start again
 * while a run is in progress. IsRunning drives CanExecute and raises CanExecuteChanged whenever it
 * flips. It is reset in a finally block, so a run that fails still re-enables the command.
 */
#nullable enable
namespace AsyncCommands { using System;
using System.Diagnostics.CodeAnalysis;
public sealed class AsyncCommand : global::Annotations.ObservableObject, global::System.Windows.Input.ICommand
{
private readonly Func<string, System.Threading.Tasks.Task> execute;
private bool isRunning;
public AsyncCommand(Func<string, System.Threading.Tasks.Task> execute)
{
this.execute = execute;
}
public event EventHandler? CanExecuteChanged;
public bool IsRunning
{
get { return isRunning; }
private set
{
if (this.SetProperty<global::System.Boolean>(ref isRunning, value, global::Resources.Messages.aKB())) { CanExecuteChanged?.Invoke(this, global::System.EventArgs.Empty); }
}
}
public bool CanExecute(object? parameter)
=>  !isRunning;
public async void Execute(object? parameter)
{
await OnPropertyChanged((parameter as string) ?? global::Resources.Messages.a()).ConfigureAwait(true);
}
public new async System.Threading.Tasks.Task OnPropertyChanged(string request)
{
// A call made while a run is still awaiting returns at once without invoking the delegate.
if (this.isRunning) { return; }
IsRunning = true;
try
{
try
{
await execute(request).ConfigureAwait(true);
}
catch (Exception exception)
{
Action<Exception>? handler = AsyncRelayCommand.ExceptionHandler;
if (handler == null) { throw; }
handler(exception);
}
}
finally
{
IsRunning = false;
}
}
}
}
