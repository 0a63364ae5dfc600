using System.Collections.Generic;

namespace Norvatro.Collections
{
    /// <summary>
    /// Signale l'ajout d'un élément dans la file
    /// </summary>
    public delegate void EnqueueHandler(object sender);

    /// <summary>
    /// File partagée entre threads : l'un ajoute, l'autre retire
    /// </summary>
    public class QueueManager<T>
    {
        private Queue<T> _file = new Queue<T>();

        /// <summary>
        /// Levé après chaque ajout
        /// </summary>
        public event EnqueueHandler OnEnqueue;

        public void AddItem(T item)
        {
            lock (_file)
            {
                _file.Enqueue(item);
            }
            // The event is copied to a local before the null test, so an unsubscribe on another
            // thread cannot null it between the test and the call. It is raised outside the lock,
            // so handlers may call GetItem.
            EnqueueHandler handler = OnEnqueue;
            if (handler != null)
                handler(this);
        }

        /// <summary>
        /// Retire le premier élément ; default(T) si la file est vide
        /// </summary>
        public T GetItem()
        {
            lock (_file)
            {
                return _file.Count > 0 ? _file.Dequeue() : default(T);
            }
        }
    }
}
