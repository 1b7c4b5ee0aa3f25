using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using System.Collections.Specialized;

namespace VTA
{
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Adds the elements of the specified collection to the end of the ObservableCollection(Of T).
        /// </summary>
        public void AddRange(IEnumerable<T> collection, bool bNotify = true)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            foreach (var i in collection)
                Items.Add(i);
            if (bNotify == true)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Removes the elements of the specified collection from the ObservableCollection(Of T).
        /// </summary>
        public void RemoveRange(IEnumerable<T> collection, bool bNotify = true)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            foreach (var i in collection)
                Items.Remove(i);
            if (bNotify == true)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Inserts the elements of the specified collection into the ObservableCollection(Of T) at the given position.
        /// </summary>
        public void InsertRange(IEnumerable<T> collection, int nStartPos, bool bNotify = true)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            foreach (var i in collection)
            {
                Items.Insert(nStartPos, i);
                nStartPos++;
            }

            if (bNotify == true)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void Replace(T item)
        {
            ReplaceRange(new T[] { item });
        }

        /// <summary>
        /// Clears the current collection and replaces it with the specified collection.
        /// </summary>
        public void ReplaceRange(IEnumerable<T> collection, bool bNotify = true)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            Items.Clear();
            foreach (var i in collection)
                Items.Add(i);

            if (bNotify == true)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void Commit()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Initializes a new instance of the ObservableCollection(Of T) class.
        /// </summary>
        public ObservableRangeCollection() : base() { }

        /// <summary>
        /// Initializes a new instance of the ObservableCollection(Of T) class that contains elements copied from the specified collection.
        /// </summary>
        /// <exception cref="ArgumentNullException">collection is a null reference (Nothing in Visual Basic).</exception>
        public ObservableRangeCollection(IEnumerable<T> collection) : base(collection) { }
    }
}
