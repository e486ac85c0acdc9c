/*
 * A Command whose Dispatch queues the base behaviour to run on the main thread through
 * UserInterface.QueueOnMainThread. Execute and CanExecuteChanged notifications therefore run on
 * that thread, and their exceptions reach the error handlers there rather than in the caller.
 */
namespace FrameworkExtensions
{
    using System;

    public class UiCommand : Command
    {
        public UiCommand(
            Action action,
            Action<Command, Exception> executeFailedHandler = null
            )
            :
            base(action, executeFailedHandler)
        { }

        public UiCommand(
            Action action,
            Property<bool> isExecutable,
            Action<Command, Exception> executeFailedHandler = null
            )
            :
            base(action, isExecutable, executeFailedHandler)
        { }

        protected override void Dispatch(Action action, Action<Exception> onError)
        {
            UserInterface.QueueOnMainThread(() => base.Dispatch(action, onError));
        }
    }
}
