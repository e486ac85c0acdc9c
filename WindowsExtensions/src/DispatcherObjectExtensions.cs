/*
 * Runs delegates on the thread that owns a WPF object, either synchronously through Invoke or
 * queued through InvokeAsync. Overloads take up to seven arguments, and function forms take up to
 * three. A synchronous call from another thread blocks while the dispatcher re-enters the same
 * overload, which then takes its direct branch on the owning thread. Exceptions from synchronous
 * calls are caught on that thread and handed to HandleThrown instead of reaching the caller.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using FrameworkExtensions;

namespace WindowsExtensions {
    public static class DispatcherObjectExtensions {
        /// <summary>
        /// Follows two paths: already on the dispatcher's thread, the action runs inline; otherwise
        /// Dispatcher.Invoke waits for it to run there.
        /// </summary>
        public static void Invoke (this DispatcherObject that, Action action) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    // Exceptions stop here; the caller only sees that the call returned.
                    action();
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                // The delegate names this same method, so on the dispatcher thread the check above
                // passes and the try block runs there. The exception is therefore handled on the
                // owning thread, and Dispatcher.Invoke returns normally.
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action>(Invoke), that, action);
            }
        }

        /// <summary>
        /// Follows the same two paths as the parameterless form, passing one argument through; the
        /// overloads below repeat the pattern for two to seven arguments.
        /// </summary>
        public static void Invoke <T> (this DispatcherObject that, Action<T> action, T t) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    action(t);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                // The generic method group binds to this overload through the explicit delegate
                // type, carrying T along.
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action<T>, T>(Invoke), that, action, t);
            }
        }

        public static void Invoke <T, U> (this DispatcherObject that, Action<T, U> action, T t, U u) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    action(t, u);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action<T, U>, T, U>(Invoke), that, action, t, u);
            }
        }

        public static void Invoke <T, U, V> (this DispatcherObject that, Action<T, U, V> action, T t, U u, V v) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    action(t, u, v);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action<T, U, V>, T, U, V>(Invoke), that, action, t, u, v);
            }
        }

        public static void Invoke <T, U, V, W> (this DispatcherObject that, Action<T, U, V, W> action, T t, U u, V v, W w) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    action(t, u, v, w);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action<T, U, V, W>, T, U, V, W>(Invoke), that, action, t, u, v, w);
            }
        }

        public static void Invoke <T, U, V, W, X> (this DispatcherObject that, Action<T, U, V, W, X> action, T t, U u, V v, W w, X x) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    action(t, u, v, w, x);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action<T, U, V, W, X>, T, U, V, W, X>(Invoke), that, action, t, u, v, w, x);
            }
        }

        public static void Invoke <T, U, V, W, X, Y> (this DispatcherObject that, Action<T, U, V, W, X, Y> action, T t, U u, V v, W w, X x, Y y) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    action(t, u, v, w, x, y);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action<T, U, V, W, X, Y>, T, U, V, W, X, Y>(Invoke), that, action, t, u, v, w, x, y);
            }
        }

        public static void Invoke <T, U, V, W, X, Y, Z> (this DispatcherObject that, Action<T, U, V, W, X, Y, Z> action, T t, U u, V v, W w, X x, Y y, Z z) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    action(t, u, v, w, x, y, z);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                }
            } else {
                that.Dispatcher.Invoke(new Action<DispatcherObject, Action<T, U, V, W, X, Y, Z>, T, U, V, W, X, Y, Z>(Invoke), that, action, t, u, v, w, x, y, z);
            }
        }

        /// <summary>
        /// Queues the action and returns at once. Exceptions from it are not routed to
        /// HandleThrown, and the returned operation can be waited on through the standard
        /// DispatcherOperation members.
        /// </summary>
        public static DispatcherOperation InvokeAsync (this DispatcherObject that, Action action) {
            return that.Dispatcher.BeginInvoke(action);
        }

        public static DispatcherOperation InvokeAsync <T> (
            this DispatcherObject that, Action<T> action, T t) {
            // BeginInvoke receives the argument separately, so the argument is taken at queuing
            // time, not when the action runs.
            return that.Dispatcher.BeginInvoke(action, t);
        }

        public static DispatcherOperation InvokeAsync <T, U> (
            this DispatcherObject that, Action<T, U> action, T t, U u) {
            return that.Dispatcher.BeginInvoke(action, t, u);
        }

        public static DispatcherOperation InvokeAsync <T, U, V> (
            this DispatcherObject that, Action<T, U, V> action, T t, U u, V v) {
            return that.Dispatcher.BeginInvoke(action, t, u, v);
        }

        public static DispatcherOperation InvokeAsync <T, U, V, W> (
            this DispatcherObject that, Action<T, U, V, W> action, T t, U u, V v, W w) {
            return that.Dispatcher.BeginInvoke(action, t, u, v, w);
        }

        public static DispatcherOperation InvokeAsync <T, U, V, W, X> (
            this DispatcherObject that, Action<T, U, V, W, X> action, T t, U u, V v, W w, X x) {
            return that.Dispatcher.BeginInvoke(action, t, u, v, w, x);
        }

        public static DispatcherOperation InvokeAsync <T, U, V, W, X, Y> (
            this DispatcherObject that, Action<T, U, V, W, X, Y> action, T t, U u, V v, W w, X x, Y y) {
            return that.Dispatcher.BeginInvoke(action, t, u, v, w, x, y);
        }

        public static DispatcherOperation InvokeAsync <T, U, V, W, X, Y, Z> (
            this DispatcherObject that, Action<T, U, V, W, X, Y, Z> action, T t, U u, V v, W w, X x, Y y, Z z) {
            return that.Dispatcher.BeginInvoke(action, t, u, v, w, x, y, z);
        }

        /// <summary>
        /// Function forms follow the same two paths and return the function's result. If the
        /// function throws, the handler runs and default(R) comes back, such as 0 for int or null
        /// for a reference type.
        /// </summary>
        public static R Invoke <R> (this DispatcherObject that, Func<R> func) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    return func();
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                    return default(R);
                }
            } else {
                // The re-entered call returns its result boxed as object through
                // Dispatcher.Invoke, and it is cast back to R; a default(R) from a caught
                // exception casts back the same way.
                return (R)that.Dispatcher.Invoke(new Func<DispatcherObject, Func<R>, R>(Invoke), that, func);
            }
        }

        public static R Invoke <T, R> (this DispatcherObject that, Func<T, R> func, T t) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    return func(t);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                    return default(R);
                }
            } else {
                return (R)that.Dispatcher.Invoke(new Func<DispatcherObject, Func<T, R>, T, R>(Invoke), that, func, t);
            }
        }

        public static R Invoke <T, U, R> (this DispatcherObject that, Func<T, U, R> func, T t, U u) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    return func(t, u);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                    return default(R);
                }
            } else {
                return (R)that.Dispatcher.Invoke(new Func<DispatcherObject, Func<T, U, R>, T, U, R>(Invoke), that, func, t, u);
            }
        }

        public static R Invoke <T, U, V, R> (this DispatcherObject that, Func<T, U, V, R> func, T t, U u, V v) {
            if (that.Dispatcher.Thread == Thread.CurrentThread) {
                try {
                    return func(t, u, v);
                } catch (Exception thrown) {
                    that.HandleThrown(thrown);
                    return default(R);
                }
            } else {
                return (R)that.Dispatcher.Invoke(new Func<DispatcherObject, Func<T, U, V, R>, T, U, V, R>(Invoke), that, func, t, u, v);
            }
        }

        //+private
        private static void HandleThrown (this DispatcherObject that, Exception thrown) {
            // An object that implements IInvokeThrownHandler handles its own exceptions;
            // everything else is reported through Diagnostics.Fail.
            if (that is IInvokeThrownHandler) {
                try {
                    (that as IInvokeThrownHandler).OnInvokeThrown(thrown);
                } catch (Exception e) {
                    // A failure inside the handler is reported instead of the original exception,
                    // which is dropped.
                    Diagnostics.Fail(e);
                }
            } else {
                Diagnostics.Fail(thrown);
            }
        }
    }
}
