using System;
using System.Collections.Generic;
using System.Linq;

namespace FrameworkExtensions
{
    /// <summary>
    /// Provides extensions to IObservable&lt;T&gt;
    /// </summary>
    public static class ObservableExtensions
    {
        /// <summary>
        /// Subscribes to an IObservable&lt;T&gt; providing simple Action-based notifiers.  Returns an IDisposable object.
        /// </summary>
        /// <typeparam name="T">Type of the IObservable&lt;T&gt; being subscribed to</typeparam>
        /// <param name="onNext">Action fired when the IObservable&lt;T&gt; calls OnNext(T).  Can be null.</param>
        /// <param name="onError">Action fired when the IObservable&lt;T&gt; calls OnError(Exception).  Can be null.</param>
        /// <param name="onCompleted">Action fired when the IObservable&lt;T&gt; calls OnCompleted.  Can be null.</param>
        /// <param name="onProblem">Action fired when the IObservable&lt;T&gt; calls OnProblem(IProblem).  Can be null.</param>
        /// <returns>IDisposable that can be called to end the subscription.</returns>
        public static IDisposable SubscribeEx<T>(this IObservable<T> that, Action<T> onNext = null, Action<Exception> onError = null, Action onCompleted = null, Action<IProblem> onProblem = null)
        {
            // The subscription starts in the constructor; the returned observer is also the handle
            // that unsubscribes.
            return new AnonymousObserverEx<T>(that, onNext, onError, onCompleted, onProblem);
        }

        /// <summary>
        /// Returns an IObservable&lt;IList&lt;T&gt;&gt; that groups the items of the source into lists, using the
        /// given sequence of items as a delimiter.  Each list is notified without the delimiter when the delimiter
        /// has been received; the remaining items are notified when the source completes.
        /// </summary>
        /// <typeparam name="T">The type of item in IList&lt;T&gt;, which must also be a value</typeparam>
        /// <param name="source">The source IObservable</param>
        /// <param name="delimiter">The sequence of items that separates one group from the next.</param>
        /// <returns>An IObservable&lt;IList&lt;T&gt;&gt; notifying the groups of items found in the source.</returns>
        public static IObservable<IList<T>> Split<T>(this IObservable<T> source, IList<T> delimiter) where T : struct
        {
            // An empty delimiter could never match, so it is rejected up front.
            if (delimiter == null || delimiter.Count == 0)
            {
                throw new ArgumentException("delimiter");
            }

            // The buffer is shared by the closure, so every subscription to the result shares one
            // split state.
            List<T> buffer = new List<T>();
            T last = delimiter[delimiter.Count - 1];

            return Observable.Create((IObserver<IList<T>> observer) =>
            {
                return source.SubscribeEx((T value) =>
                {
                    buffer.Add(value);

                    // Cheap check on the last delimiter item first; the rest of the delimiter is
                    // only compared backwards when it matches.
                    if (value.Equals(last) && buffer.Count >= delimiter.Count)
                    {
                        // Start one position before the newest item, which already matched the
                        // last delimiter element.
                        int b = buffer.Count - 2;
                        int d = delimiter.Count - 2;
                        while (d >= 0)
                        {
                            T item = buffer[b--];
                            if (!item.Equals(delimiter[d]))
                            {
                                break;
                            }
                            --d;
                        }
                        // d below zero means the whole delimiter matched; for delimiter {13,10}
                        // and buffer {1,2,13,10}, {1,2} is emitted.
                        if (d < 0)
                        {
                            buffer.RemoveRange(buffer.Count - delimiter.Count, delimiter.Count);
                            // Each emitted list is a new instance, since the buffer is replaced
                            // right after.
                            observer.OnNext(buffer);
                            buffer = new List<T>();
                        }
                    }

                }, observer.OnError, () =>
                {
                    // Leftover items with no trailing delimiter are sent as a final group, and an
                    // empty remainder is not sent.
                    if (buffer.Count > 0)
                    {
                        observer.OnNext(buffer);
                    }
                    observer.OnCompleted();
                });
            });
        }

        /// <summary>
        /// From an IObservable&lt;IEnumerable&lt;T&gt;&gt;, provides another IObservable&lt;T&gt; that spreads all the items
        /// of each IEnumerable&lt;T&gt; as a nested IEnumerable loop into a list of events. Null IEnumerable&lt;T&gt; objects
        /// are skipped.
        /// </summary>
        /// <typeparam name="T">The type of item in IEnumerable&lt;T&gt;</typeparam>
        /// <param name="source">The source IObservable</param>
        /// <returns>IObservable&lt;T&gt;</returns>
        public static IObservable<T> Spread<T>(this IObservable<IEnumerable<T>> source)
        {
            return Observable.Create((IObserver<T> observer) =>
            {
                return source.SubscribeEx((IEnumerable<T> collection) =>
                {
                    if (collection != null)
                    {
                        foreach (var item in collection)
                        {
                            observer.OnNext(item);
                        }
                    }
                }, observer.OnError, observer.OnCompleted);
            });
        }

        /// <summary>
        /// Extension to IObservable&lt;string&gt; that delivers an IObservable&lt;double&gt; by parsing each
        /// value with double.TryParse.  You can specify how bad values are handled as well.
        /// </summary>
        /// <param name="skipBadValues">If true, skips entries where the parse fails</param>
        /// <param name="badValueDefault">If skipBadValues is false, what value to send back if the parse fails.</param>
        /// <param name="errorOnBadValue">If skipBadValues is false, send an error if the parse fails.</param>
        /// <returns>An IObservable&lt;double&gt; of the parsed values</returns>
        public static IObservable<double> ToDoubles(this IObservable<string> source, bool skipBadValues = false, double badValueDefault = double.NaN, bool errorOnBadValue = false)
        {
            return Observable.Create((IObserver<double> observer) =>
            {
                return source.SubscribeEx((string str) =>
                {
                    double d;
                    // Parsing uses the current culture's number format.
                    if (double.TryParse(str, out d))
                    {
                        observer.OnNext(d);
                    }
                    else
                    {
                        // The three bad-value modes are checked in order: skip wins over error,
                        // and error wins over the default value.
                        if (skipBadValues)
                        {
                            // continue
                        }
                        else if (errorOnBadValue)
                        {
                            observer.OnError(new Exception("Value is not numeric"));
                        }
                        else
                        {
                            observer.OnNext(badValueDefault);
                        }
                    }
                }, observer.OnError, observer.OnCompleted);
            });
        }

        /// <summary>
        /// Returns an IObservable instance that sleeps for the given time span every frequency items.  
        /// If null is passed in for sleep, TimeSpan.Zero is used.
        /// </summary>
        public static IObservable<T> SleepEvery<T>(this IObservable<T> source, int frequency = 1, TimeSpan? sleep = null)
        {
            if (frequency <= 0)
            {
                frequency = 1;
            }

            if (!sleep.HasValue)
            {
                sleep = TimeSpan.Zero;
            }

            // The counter lives in the closure, so it is shared by every subscriber to the
            // returned observable.
            var count = 0;
			return Observable.Create((IObserver<T> observer) => 
			{
				return source.SubscribeEx((item) => 
				{
					// The delay comes before the item, including the first one: with frequency 3
					// it happens before items 0, 3, 6 and so on.
					if (count++ % frequency == 0)
					{
						Threads.Delay(sleep.Value);
					}
					observer.OnNext(item);
				}, observer.OnError, observer.OnCompleted);
			});
        }

        /// <summary>
        /// Returns an IObservable instance that is paced by approximation with the maximum requested rate in an 
        /// optimized manner to smooth out flows of data to attempt to meet the requested rate.
        /// </summary>
        public static IObservable<T> Govern<T>(this IObservable<T> source, int maxRatePerSecond, int checkFrequency = 1)
        {
            if (checkFrequency <= 0)
            {
                checkFrequency = 1;
            }

            // Start
            var started = DateTime.Now;
            double count = 0;

            return Observable.Create((IObserver<T> observer) =>
            {
                return source.SubscribeEx((item) =>
                {
                    ++count;

                    // every 25, e.g., throttle getting data more than the exact rate, but over a longer term average
                    if (count % checkFrequency == 0)
                    {
                        // total seconds from start
                        var elapsed = DateTime.Now - started;

                        // max number of calls to achieve the proper rate
                        double maxCalls = elapsed.TotalSeconds * (maxRatePerSecond);

                        // diff gets the number of extra calls.  each extra call represents 1/maxrate seconds of lag we need
                        // to pace ourselves by below.
                        if (count > maxCalls)
                        {
                            // Sleep covers only the surplus; at 10 per second, 25 items after 2
                            // seconds allow 20, so the 5 extra cost 0.5 seconds.
                            TimeSpan sleep = TimeSpan.FromSeconds((count - maxCalls) / (double)maxRatePerSecond);
                            Threads.Delay(sleep);
                        }
                    }

                    observer.OnNext(item);
                }, observer.OnError, observer.OnCompleted);
            });
        }

        /// <summary>
        /// Returns an IObservable instance that computes a rolling average over a specific number of samples
        /// by using the provided count.
        /// </summary>
        public static IObservable<double> RollingAverage(this IObservable<double> source, int count)
        {
            // The window is shared by all subscribers of the returned observable.
            var tail = new List<double>();

            return Observable.Create((IObserver<double> observer) =>
            {
                return source.SubscribeEx((double item) =>
                {
                    // A count of zero or less never trims, so the average then covers every item
                    // seen.
                    if (tail.Count >= count && tail.Count > 0)
                    {
                        tail.RemoveAt(0);
                    }

                    tail.Add(item);

                    // Averages are emitted from the first item on, over fewer than count items
                    // until the window fills.
                    observer.OnNext(tail.Average());

                }, observer.OnError, observer.OnCompleted);
            });
        }

        /// <summary>
        /// Computes a new IObservable based on the source that notifies a new minimum value
        /// anytime the source IObservable notifies a value less than the current mimimum.
        /// </summary>
        public static IObservable<double> Minimum(this IObservable<double> source)
        {
            // Starting at MaxValue lets the first finite value set the minimum, but NaN never
            // compares lower and is never emitted.
            double min = double.MaxValue;
            return Observable.Create((IObserver<double> observer) =>
            {
                return source.SubscribeEx((double item) =>
                {
                    if (item < min)
                    {
                        min = item;
                        observer.OnNext(min);
                    }
                }, observer.OnError, observer.OnCompleted);
            });
        }

        /// <summary>
        /// Computes a new IObservable based on the source that notifies a new maximum value
        /// anytime the source IObservable notifies a value greater than the current maximum.
        /// </summary>
        public static IObservable<double> Maximum(this IObservable<double> source)
        {
            // Starting at MinValue lets the first value set the maximum; NaN is never emitted.
            double max = double.MinValue;
            return Observable.Create((IObserver<double> observer) =>
            {
                return source.SubscribeEx((double item) =>
                {
                    if (item > max)
                    {
                        max = item;
                        observer.OnNext(max);
                    }
                }, observer.OnError, observer.OnCompleted);
            });
        }
    }
}
