/*
 * A queue guarded by one lock. Enqueue and Clear hold the lock only for their own call. Lock
 * returns a view that holds the lock from its creation until Dispose, so Count, Contains and
 * Dequeue run under it, and the caller must dispose that view.
 */
using System;
using System.Collections.Generic;

namespace BelbeTra.VendingMachines.Tagging.Core {
    public sealed class ThreadSafeQueue<T> {
        private Queue<T> m_queue = new Queue<T>();
        private object m_lock = new object();


        public ThreadSafeQueue() {
        }

        public void Enqueue(T value) {
            lock (m_lock) {
                m_queue.Enqueue(value);
            }
        }


        public void Clear() {
            lock (m_lock) {
                m_queue.Clear();
            }
        }

        public ILockedQueue<T> Lock() {
            return new LockedQueue(this);
        }

        #region Nested classes

        /// <summary>
        /// Its members take no lock themselves and rely on the Monitor entered in the constructor.
        /// Dispose must run on the thread that called Lock, because Monitor.Exit needs the owning
        /// thread.
        /// </summary>
        sealed class LockedQueue : ILockedQueue<T>, IDisposable {
            ThreadSafeQueue<T> m_outer;

            internal LockedQueue(ThreadSafeQueue<T> outer) {
                m_outer = outer;
                System.Threading.Monitor.Enter(m_outer.m_lock);
            }

            public int Count {
                get {
                    return m_outer.m_queue.Count;
                }
            }

            public bool Contains(T value) {
                return m_outer.m_queue.Contains(value);
            }

            /// <summary>
            /// Throws InvalidOperationException when the queue is empty, so check Count first.
            /// </summary>
            public T Dequeue() {
                return m_outer.m_queue.Dequeue();
            }

            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing) {
                if (disposing) {
                    System.Threading.Monitor.Exit(m_outer.m_lock);
                }
            }

            /// <summary>
            /// The finalizer releases nothing, so only Dispose frees the lock.
            /// </summary>
            ~LockedQueue() {
                Dispose(false);
            }
        }

        #endregion
    }
}
