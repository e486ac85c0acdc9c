/*
 * Wraps an action as an ICommand whose enabled state comes from a Property<bool>, else a
 * Func<bool>, else true, and can be inverted. Execute re-checks CanExecute and runs the action
 * through the virtual Dispatch, which catches exceptions and routes them to ExecuteFailedHandler
 * or to Diagnostics.Fail. A change of the Property<bool> raises CanExecuteChanged, also through
 * Dispatch, so an override of Dispatch decides where both the action and the notification run.
 */
namespace FrameworkExtensions
{
    using System;
    using System.Threading;
    using System.Windows.Input;

    public class Command : ICommand
    {
        public Command(
            Action action,
            Action<Command, Exception> executeFailedHandler = null
            )
        {
            Action = action;
            ExecuteFailedHandler = executeFailedHandler;
        }

        public Command(
            Action action,
            Property<bool> isExecutable,
            Action<Command, Exception> executeFailedHandler = null
            )
        {
            Action = action;
            IsExecutable = isExecutable;
            ExecuteFailedHandler = executeFailedHandler;
        }

        public static implicit operator Command(Action action)
        {
            return new Command(action);
        }

        public Action Action { get; set; }

        /// <summary>
        /// May be set only once and never to null, both checked by assertions. Setting it
        /// subscribes OnCanExecuteChanged to HasChanged. CanExecute reads it before
        /// GetIsExecutable.
        /// </summary>
        public Property<bool> IsExecutable
        {
            private get { return isExecutable; }
            set
            {
                Diagnostics.Assert(value != null);
                Diagnostics.Assert(isExecutable == null);

                isExecutable = value;
                isExecutable.HasChanged += OnCanExecuteChanged;
            }
        }

        /// <summary>
        /// CanExecute uses this only when IsExecutable is null. It has no change event, so
        /// listeners re-query only when OnCanExecuteChanged is called explicitly.
        /// </summary>
        public Func<bool> GetIsExecutable
        {
            private get { return getIsExecutable; }
            set
            {
                Diagnostics.Assert(value != null);
                Diagnostics.Assert(getIsExecutable == null);

                getIsExecutable = value;
            }
        }

        public bool Invert { get; set; }

        public Action<Command, Exception> ExecuteFailedHandler { get; set; }

        private EventHandler canExecuteChanged;
        private Property<bool> isExecutable;
        private Func<bool> getIsExecutable;

        /// <summary>
        /// Add and remove use a compare-and-swap loop instead of a lock. If another thread replaced
        /// the delegate between the read and the exchange, CompareExchange returns that newer value
        /// and the loop retries with it, so no concurrent change is lost.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                var current = canExecuteChanged;
                var comparand = default(EventHandler);
                do
                {
                    comparand = current;
                    var combined = comparand + value;
                    current = Interlocked.CompareExchange(ref canExecuteChanged, combined, comparand);
                }
                while (current != comparand);
            }
            remove
            {
                var current = canExecuteChanged;
                var comparand = default(EventHandler);
                do
                {
                    comparand = current;
                    var combined = comparand - value;
                    current = Interlocked.CompareExchange(ref canExecuteChanged, combined, comparand);
                }
                while (current != comparand);
            }
        }

        public bool CanExecute()
        {
            return CanExecute(null);
        }

        /// <summary>
        /// Invert is applied last, so an inverted command with no source set is disabled. Any
        /// exception from a source is reported and the command counts as disabled.
        /// </summary>
        public virtual bool CanExecute(object parameter)
        {
            Diagnostics.Assert(parameter == null);

            try
            {
                var result = true;

                if (IsExecutable != null) result = IsExecutable.Value;
                else if (GetIsExecutable != null) result = GetIsExecutable();

                return Invert ? !result : result;
            }
            catch (Exception e)
            {
                Diagnostics.Fail(e);
                return false;
            }
        }

        /// <summary>
        /// The parameter is ignored. A disabled command, or one with a null Action, is reported
        /// through Diagnostics.Fail instead of running.
        /// </summary>
        public void Execute(object parameter)
        {
            if (CanExecute())
            {
                if (Action != null)
                {
                    Dispatch(Action, HandleExecuteFailed);
                }
                else
                {
                    Diagnostics.Fail("Execute method is not defined");
                }
            }
            else
            {
                Diagnostics.Fail("Execute called while not enabled");
            }
        }

        private void HandleExecuteFailed(Exception e)
        {
            if (ExecuteFailedHandler == null)
            {
                Diagnostics.Fail("Command excecution failed.", e);
            }
            else
            {
                ExecuteFailedHandler.Fire(this, e);
            }
        }

        public void OnCanExecuteChanged()
        {
            // No error callback is passed, so an exception from a listener is reported as a
            // dispatch failure.
            Dispatch(() => Events.Fire(canExecuteChanged, this, null), null);
        }

        /// <summary>
        /// Runs the action immediately. An exception thrown by onException itself is also caught
        /// and reported, so no exception leaves Dispatch.
        /// </summary>
        protected virtual void Dispatch(Action action, Action<Exception> onException)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                if (onException == null)
                {
                    Diagnostics.Fail("Command dispatch failed", e);
                }
                else 
                {
                    try
                    {
                        onException.Invoke(e);
                    }
                    catch (Exception f)
                    {
                        Diagnostics.Fail("Command exception handler failed", f);
                    }
                }
            }
        }
    }
}
