/*
 * Replaces the CollectionChanged event so that each subscriber is called on the thread it needs. A
 * handler whose target is a WPF DispatcherObject owned by another thread is run through that
 * object's Dispatcher. All other handlers run directly on the thread that changed the collection.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace WindowsExtensions
{
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // BlockReentrancy marks the collection busy for the base class's reentrancy check
            // while the handlers run; disposing it lifts the block.
            using (this.BlockReentrancy())
            { 
                var eventHandler =  CollectionChanged;
                if (eventHandler == null)
                {
                    return;
                }

                // Handlers are walked one by one because different subscribers may belong to
                // different dispatcher threads.
                var delegates = eventHandler.GetInvocationList();
                foreach (var eventDelegate in delegates)
                {
                    var handler = (NotifyCollectionChangedEventHandler)eventDelegate;
                    var dispatcherObject = handler.Target as DispatcherObject;
                    if (dispatcherObject != null && !dispatcherObject.CheckAccess())
                    {
                        // Invoke is synchronous, so the changing thread waits for the UI handler
                        // to finish before the next handler runs, at DataBind priority.
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, handler, this, e);
                    }
                    else
                    {
                        handler(this, e);
                    }
                }
            }
        }
    }
}
