/*
 * Implements a last-in-first-out stack that holds at most a fixed number of items, kept in a
 * linked list whose first node is the top. When a push finds the stack full, the bottom (oldest)
 * item is discarded, so only the most recent pushes survive.
 */
using System;
using System.Collections.Generic;

namespace GUILib.Controls.HexEditor
{
    public class LimitedStack<T>
    {
        private LinkedList<T> __Items;
        private int __Limit;

        public LimitedStack(int limit)
        {
            __Items = new LinkedList<T>();
            __Limit = limit;
        }

        public void Push(T item)
        {
            // With a limit of 3 holding C,B,A (top first), pushing D removes A and leaves D,C,B,
            // so Count never grows past the limit.
            if (__Items.Count >= __Limit)
            {
                __Items.RemoveLast();
            }
            __Items.AddFirst(item);
        }

        /// <summary>
        /// The stack must not be empty: on an empty LinkedList, First is null, and reading its
        /// Value throws.
        /// </summary>
        public T Pop()
        {
            T item = __Items.First.Value;
            __Items.RemoveFirst();
            return item;
        }

        public void Clear()
        {
            __Items.Clear();
        }

        public bool Contains(T item)
        {
            return __Items.Contains(item);
        }

        public int Count
        {
            get { return __Items.Count; }
        }
    }
}
