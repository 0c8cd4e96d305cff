/*
 * Collection helpers, chief among them a way to turn a sequence of disposable items into one
 * object that disposes them all. Building the collection first reads the whole sequence into a
 * list, and if that reading fails, the items gathered so far are disposed before the exception
 * moves on.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Enterprise.Common.Collections
{
    public interface IDisposableCollection<T> : IEnumerable<T>, IDisposable
    {
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// The sequence is read to the end right away; any lazy producer runs completely here, not
        /// later when the result is enumerated.
        /// </summary>
        public static IDisposableCollection<T> ToDisposableCollection<T>(this IEnumerable<T> source) where T : IDisposable
        {
            List<T> items = new List<T>();
            try
            {
                foreach (T item in source)
                {
                    items.Add(item);
                }
            }
            catch
            {
                // Items created before the failure would otherwise be lost to the caller, so they
                // are released here before the exception is rethrown.
                DisposeAll(items);
                throw;
            }
            return new DisposableCollection<T>(items);
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }

        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Remove(item);
            }
        }

        /// <summary>
        /// Null entries are skipped, so a sequence holding nulls can still be disposed.
        /// </summary>
        internal static void DisposeAll<T>(IEnumerable<T> items) where T : IDisposable
        {
            foreach (T item in items)
            {
                if (item != null)
                {
                    item.Dispose();
                }
            }
        }

        private sealed class DisposableCollection<T> : IDisposableCollection<T> where T : IDisposable
        {
            private readonly List<T> _items;

            public DisposableCollection(List<T> items)
            {
                _items = items;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return _items.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public void Dispose()
            {
                // The items are disposed in list order; the list itself stays filled, so the
                // collection can still be enumerated afterwards.
                DisposeAll(_items);
            }
        }
    }
}
