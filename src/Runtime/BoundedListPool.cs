/*
 * Recycles List<T> instances up to a set number of pooled lists, clearing each on return and
 * shrinking oversized ones. It also counts how many lists were newly allocated and how many were
 * dropped. Rent prefers a pooled list, and Return pushes a list back only while there is room.
 */
using System;
using System.Collections.Generic;

namespace TelmeVia.Runtime
{
    internal sealed class BoundedListPool<T>
    {
        private readonly Stack<List<T>> pool = new Stack<List<T>>();
        private readonly int initialCapacity;
        private int maximumCount;
        private int maximumRetainedCapacity;
        private long allocated;
        private long discarded;

        internal BoundedListPool(
            int initialListCapacity,
            int maximumPooledLists,
            int maximumListCapacity)
        {
            initialCapacity = Math.Max(0, initialListCapacity);
            SetLimits(maximumPooledLists, maximumListCapacity);
        }

        internal int Count => pool.Count;

        internal long Allocated => allocated;

        internal long Discarded => discarded;

        internal void SetLimits(int maximumPooledLists, int maximumListCapacity)
        {
            maximumCount = Math.Max(0, maximumPooledLists);
            // The retained capacity never falls below the initial capacity, so trimming on return
            // never shrinks a list below what Rent would allocate.
            maximumRetainedCapacity = Math.Max(initialCapacity, maximumListCapacity);
            TrimToLimit();
        }

        internal List<T> Rent()
        {
            if (pool.Count > 0)
            {
                return pool.Pop();
            }

            allocated++;
            return new List<T>(initialCapacity);
        }

        internal void Return(List<T> list)
        {
            if (list == null)
            {
                return;
            }

            list.Clear();
            // A limit of zero disables pooling, and the cleared list is just counted as discarded.
            if (maximumCount <= 0 || pool.Count >= maximumCount)
            {
                discarded++;
                return;
            }

            if (list.Capacity > maximumRetainedCapacity)
            {
                list.Capacity = maximumRetainedCapacity;
            }

            pool.Push(list);
        }

        /// <summary>
        /// Empties the pool without counting the dropped lists as discarded, unlike the two trim
        /// methods.
        /// </summary>
        internal void Clear()
        {
            pool.Clear();
        }

        internal void TrimToCount(int targetCount)
        {
            // The target is kept between zero and the configured limit.
            int target = Math.Max(0, Math.Min(targetCount, maximumCount));
            while (pool.Count > target)
            {
                pool.Pop();
                discarded++;
            }
        }

        private void TrimToLimit()
        {
            while (pool.Count > maximumCount)
            {
                pool.Pop();
                discarded++;
            }
        }
    }
}
