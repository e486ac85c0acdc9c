/*
 * Implements INotifyPropertyChanged for derived classes, which call the protected SetProperty and
 * FirePropertyChanged overloads to raise PropertyChanged. Each overload reads the handler field
 * once, resolves a property name from a string, from the caller's stack frame or from a
 * member-access lambda, and invokes the handler with event args drawn from a per-instance cache.
 * Exceptions thrown by subscribers are caught and passed to Diagnostics.Fail instead of reaching
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace FrameworkExtensions
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public NotifyPropertyChanged()
        {
            throw new NotImplementedException("Not finsished or tested");
        }

        /// <summary>
        /// Holds the combined subscriber delegate; it is replaced as a whole on every add or
        /// remove, so readers that copy it once see a consistent list.
        /// </summary>
        private PropertyChangedEventHandler backing;
        public event PropertyChangedEventHandler PropertyChanged
        {
            // A lock-free compare-and-swap loop: if another thread changed backing between the
            // read and the exchange, CompareExchange returns that newer value and the combine is
            // retried against it.
            add
            {
                PropertyChangedEventHandler oldHandler;
                PropertyChangedEventHandler currentHandler = backing;

                do
                {
                    oldHandler = currentHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(
                        ref backing,
                        newHandler,
                        oldHandler);
                } while (currentHandler != oldHandler);
            }
            // Same retry loop as add; when the last subscriber is removed, Delegate.Remove yields
            // null, which the raise methods treat as no subscribers.
            remove
            {
                PropertyChangedEventHandler oldHandler;
                PropertyChangedEventHandler currentHandler = backing;

                do
                {
                    oldHandler = currentHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(
                        ref backing,
                        newHandler,
                        oldHandler);
                } while (currentHandler != oldHandler);
            }
        }

        /// <summary>
        /// Assigns through the ref before raising, so handlers that read the property already see
        /// the new value; the name comes from the caller's frame rather than CallerMemberName.
        /// </summary>
        protected void SetProperty<T>(ref T property, T value)
        {
            property = value;
            FirePropertyChanged(GetCurrentPropertyName(1));
        }

        /// <summary>
        /// Assigns nothing; it only raises for the member named in the lambda body, e.g. x =&gt;
        /// x.Count raises "Count". A body that is not a member access, such as a method call,
        /// raises nothing.
        /// </summary>
        protected void SetProperty<T, U>(Expression<Func<U, T>> propertySelector)
        {
            PropertyChangedEventHandler handler = backing;
            if (handler != null)
            {
                var memberExp = propertySelector.Body as MemberExpression;
                if (memberExp == null)
                    return;

                try
                {
                    handler(this, GetArgs(memberExp.Member.Name));
                }
                catch (Exception ex)
                {
                    Diagnostics.Fail(ex);
                }
            }
        }

        protected void FirePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = backing;
            if (handler != null)
            {
                // An explicit null argument overrides CallerMemberName; the name is then recovered
                // from the stack instead.
                if (propertyName == null)
                {
                    Diagnostics.Fail("Property name is null");
                    propertyName = GetCurrentPropertyName(1);
                }
                
                try
                {
                    handler(this, GetArgs(propertyName));
                }
                catch (Exception ex)
                {
                    Diagnostics.Fail(ex);
                }
            }
        }

        protected void FirePropertyChanged<T, U>(Expression<Func<U, T>> propertySelector)
        {
            PropertyChangedEventHandler handler = backing;
            if (handler != null)
            {
                var memberExp = propertySelector.Body as MemberExpression;
                if (memberExp == null)
                    return;

                try
                {
                    handler(this, GetArgs(memberExp.Member.Name));
                }
                catch (Exception ex)
                {
                    Diagnostics.Fail(ex);
                }
            }
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so the frame offset passed in
        /// counts from a fixed position.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetCurrentPropertyName(int stackFrame)
        {
            return Platform.Services.GetCallingMethodName(stackFrame);
        }

        /// <summary>
        /// One args object per distinct name, reused on every raise and never removed, so the
        /// dictionary grows to the number of names raised.
        /// </summary>
        private readonly Dictionary<string, PropertyChangedEventArgs> changeArgsCache = new Dictionary<string, PropertyChangedEventArgs>();

        private PropertyChangedEventArgs GetArgs(string propertyName)
        {
            // Locked because raises can come from several threads at once.
            lock (changeArgsCache)
            {
                if (changeArgsCache.ContainsKey(propertyName))
                    return changeArgsCache[propertyName];

                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                changeArgsCache.Add(propertyName, args);

                return args;
            }
        }
    }
}
