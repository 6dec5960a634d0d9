/*
 * An append-only indexed store. Items are kept in fixed-size arrays (pool blocks) rather than one
 * growing array, so adding never copies existing items. IDs are handed out in order from 0. An ID
 * maps to block ID / PoolBlockSize at position ID % PoolBlockSize. Only the last block takes new
 * items. Custom serialization saves the blocks and counters and restores the last block as the
 * active one.
 */
using System;
using System.Collections.Generic;
using Common;
using System.Runtime.Serialization;

namespace NetFSTools
{

    // It uses a list of arrays. Every array is actually a pooled block. 

    [Serializable]
    public class PooledStorage<CLS> : ISerializable
    {
        /// <summary>
        /// Items per block. This must be at least 1 for AddItem and the indexer to work.
        /// </summary>
        uint __PoolBlockSize;

        List<CLS[]> __PoolItems;

        int __ItemsCount;

        CLS[] __ActiveBlock;
        int __ActiveBlockItemCount;

        public PooledStorage(uint PoolBlockSize)
        {
            __PoolBlockSize = PoolBlockSize;
            __ItemsCount = 0;

            __PoolItems = new List<CLS[]>();
            __ActiveBlock = new CLS[__PoolBlockSize];
            __PoolItems.Add(__ActiveBlock);

            __ActiveBlockItemCount = 0;
        }

        /// <summary> 
        /// Adds an item, and returns the ID assigned to this item.
        /// </summary>
        public int AddItem(CLS Item)
        {
            // When the active block is full, a new block is started. Example: with block size 4,
            // IDs 0 to 3 fill block 0, and the fifth add opens block 1 and returns ID 4.
            if (__ActiveBlockItemCount >= __PoolBlockSize)
            {
                __ActiveBlock = new CLS[__PoolBlockSize];
                __PoolItems.Add(__ActiveBlock);
                __ActiveBlockItemCount = 0;
            }

            __ActiveBlock[__ActiveBlockItemCount++] = Item;
            __ItemsCount++;

            // The ID is the item's overall index, so it can be passed straight to the indexer.
            return __ItemsCount - 1;
        }

        public CLS this[int index]
        {
            get
            {
                if (index < __ItemsCount)
                {
                    // Example: with block size 4, index 6 is in block 1 at position 2.
                    int PoolBlockId = (int)(index / __PoolBlockSize);
                    int ItemOffsetInBlock = (int)(index % __PoolBlockSize);
                    return __PoolItems[PoolBlockId][ItemOffsetInBlock];
                }
                throw new IndexOutOfRangeException();
            }
            set
            {
                if (index < __ItemsCount)
                {
                    int PoolBlockId = (int)(index / __PoolBlockSize);
                    int ItemOffsetInBlock = (int)(index % __PoolBlockSize);
                    __PoolItems[PoolBlockId][ItemOffsetInBlock] = value;
                    return;
                }
                throw new IndexOutOfRangeException();
            }
        }

        public IEnumerable<CLS> EnumItems()
        {
            // The count is re-read on every step, so items added during enumeration are also
            // yielded.
            for (int i = 0; i < __ItemsCount; i++) yield return this[i];
        }

        public int Count
        {
            get { return __ItemsCount; }
        }


        #region ISerializable Members

        /// <summary>
        /// Setting the active block to the last stored block depends on the list holding at least
        /// one block, which the normal constructor guarantees.
        /// </summary>
        public PooledStorage(SerializationInfo information, StreamingContext context)
        {
            __PoolItems = (List<CLS[]>)information.GetValue("items", typeof(List<CLS[]>));
            __PoolBlockSize = information.GetUInt32("blksz");
            __ItemsCount = information.GetInt32("count");
            __ActiveBlockItemCount = information.GetInt32("actsz");
            __ActiveBlock = __PoolItems[__PoolItems.Count - 1];

        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These keys must match the names read back in the deserialization constructor.
            info.AddValue("blksz", __PoolBlockSize);
            info.AddValue("items", __PoolItems);
            info.AddValue("count", __ItemsCount);
            info.AddValue("actsz", __ActiveBlockItemCount);
        }
        #endregion
    }





}
