/*
 * Finds a file's data-fork extents that did not fit in its catalog record by searching the extents
 * overflow B-tree of an HFS, HFS+ or HFSX volume. The constructor reads the header node from
 * cluster 0 to learn the node size and the root node. The generic GetAdditionalDataStream descends
 * from the root through index nodes to the leftmost leaf that can hold the file's records. It then
 * walks leaves along their forward links, yielding each matching extent record with the file block
 * it starts at, and the public overload joins these into one ExtentList. Keys are parsed and
 * compared by reflection over the native key structs, so one generic walk serves both formats.
 */
using System;
using System.Collections.Generic;

using Common;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS
{
    public class HFSExtentOverflowBTree
    {
        private IClusterSpace __Space;
        private BTNodeDescriptor __HeaderNodeDescriptor;
        private BTHeaderRec __HeaderRecord;
        private UInt16 __NodeSize;
        private HFSType __Type;

        /// <summary>
        /// type selects which native key and record structs are used; the node geometry comes from
        /// the tree's own header.
        /// </summary>
        public HFSExtentOverflowBTree(IClusterSpace treeSpace, HFSType type)
        {
            if (treeSpace == null) throw new ArgumentNullException("HFSExtentsOverflowBTree c-tor. TreeSpace is null.");

            __Space = treeSpace;

            Segment headerNode = new Segment(__Space.ClusterSize);
            __Space.ReadClusters(0, 1, headerNode);
            __HeaderNodeDescriptor = (BTNodeDescriptor)CustomMarshaler.PtrToStructure(headerNode.Data, typeof(BTNodeDescriptor));
            // The header record follows the 14-byte node descriptor at the start of node 0.
            __HeaderRecord = (BTHeaderRec)CustomMarshaler.PtrToStructure(headerNode.Data, typeof(BTHeaderRec), 14);
            
            __NodeSize = __HeaderRecord.nodeSize;
            
            __Type = type;
        }

        public ExtentList GetAdditionalDataStream(UInt32 fileID)
        {
            // IDs below 2 are rejected before any node is read.
            if (fileID < 2) throw new ArgumentException("HFSExtentOverflowBTree.GetAdditionalDataStream method. fileID cannot be less than 2.");

            ExtentList result = new ExtentList();
            switch (__Type)
            {
                case HFSType.HFS:

                    // Each yielded pair's Key is the file block where that record's extents begin.
                    // The first mapping is placed at that block, and later ones follow directly
                    // after the list's HighestVCN; an all-zero descriptor ends a record.
                    foreach (KeyValuePair<UInt32, HFSExtentRecord> record in GetAdditionalDataStream<HFSExtentKey, HFSExtentRecord>(__HeaderRecord.rootNode, fileID))
                    {
                        foreach (HFSExtentDescriptor extent in record.Value.extents)
                        {
                            if (extent.blockCount == 0 && extent.startBlock == 0) break;
                            result.AddMapping(result.Count == 0 ? record.Key : result.HighestVCN + 1, extent.startBlock, extent.blockCount);
                        }
                    }
                    return result;

                case HFSType.HFSPlus:
                case HFSType.HFSX:
                    foreach (KeyValuePair<UInt32, HFSPlusExtentRecord> record in GetAdditionalDataStream<HFSPlusExtentKey, HFSPlusExtentRecord>(__HeaderRecord.rootNode, fileID))
                    {
                        foreach (HFSPlusExtentDescriptor extent in record.Value.extents)
                        {
                            if (extent.blockCount == 0 && extent.startBlock == 0) break;
                            result.AddMapping(result.Count == 0 ? record.Key : result.HighestVCN + 1, extent.startBlock, extent.blockCount);
                        }
                    }
                    return result;
            }

            // Reached only for a type outside the three handled cases, and returns an empty list.
            return result;
        }

        private BTNodeDescriptor ReadNodeDescriptor(Segment nodeData)
        {
            if (nodeData == null) throw new ArgumentNullException("HFSExtentOverflowBTree.ReadNodeDescriptor method. Segment is null.");

            return (BTNodeDescriptor)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(BTNodeDescriptor));
        }

        private Segment ReadNode(UInt32 nodeNumber)
        {
            // The node's position is computed in 512-byte units. Example: with nodeSize 4096, node
            // 3 starts at unit 24, and with a ClusterSize of 512 the read covers 8 clusters.
            UInt32 start = (nodeNumber * __HeaderRecord.nodeSize) / 512;
            Segment nodeData = new Segment((Int32)__HeaderRecord.nodeSize);
            __Space.ReadClusters(start, __HeaderRecord.nodeSize / __Space.ClusterSize, nodeData);

            return nodeData;
        }

        private List<UInt16> ReadOffsetsToRecords(Segment nodeData)
        {
            if (nodeData == null) throw new ArgumentNullException("HFSExtentOverflowBTree.ReadOffsetsToRecords method. Segment is null.");

            List<UInt16> offsetsToRecords = new List<UInt16>();
            BTNodeDescriptor node = ReadNodeDescriptor(nodeData);
            // The record offset table grows backwards from the node's end. With nodeSize 4096 the
            // first offset is read at byte 4094 and the next at 4092; reading stops after
            // numRecords entries or at a zero entry.
            for (int i = 0, offset = __HeaderRecord.nodeSize; i < node.numRecords; i++)
            {
                UInt16 offsetToRecord = (UInt16)CustomMarshaler.ReadInt16(nodeData.Data, offset -= 2);
                if (offsetToRecord == 0) break;
                offsetsToRecords.Add(offsetToRecord);
            }

            return offsetsToRecords;
        }

        /// <summary>
        /// Yields pairs lazily, so nodes are read only as the caller enumerates them; recursion
        /// handles both descent into children and moves to the next leaf.
        /// </summary>
        private IEnumerable<KeyValuePair<UInt32, ExtentObject>> GetAdditionalDataStream<ExtentKey, ExtentObject>(UInt32 startNode, UInt32 fileID)
        {
            Segment nodeData = ReadNode(startNode);
            BTNodeDescriptor node = ReadNodeDescriptor(nodeData);
            List<UInt16> offsetsToRecords = ReadOffsetsToRecords(nodeData);

            // Nodes that are neither index nor leaf nodes yield nothing.
            if (node.kind == (sbyte)BTreeNodeKind.btIndexNode)
            {
                bool lastKeyBigger = false;
                UInt32 next, candidate;
                ExtentKey key;
                Int32 comparison;

                // In an index record the child node number is the 32-bit value right after the
                // key. next starts as the first record's child, so a match on the first key
                // descends there.
                key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentKey), offsetsToRecords[0]);
                next = Convert.ToUInt32(CustomMarshaler.ReadInt32(nodeData.Data, offsetsToRecords[0] + CustomMarshaler.SizeOf(key)));
                foreach (UInt16 offsetToRecord in offsetsToRecords)
                {
                    key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentKey), offsetToRecord);
                    candidate = Convert.ToUInt32(CustomMarshaler.ReadInt32(nodeData.Data, offsetToRecord + CustomMarshaler.SizeOf(key)));

                    comparison = CompareKeys(key, fileID);
                    // The walk descends into the child before the first key that is not below
                    // fileID, because the file's records can begin in that earlier subtree.
                    // Example: with index keys for file IDs 10, 20 and 30 and fileID 25, next
                    // holds the child of 20 after the first two records; key 30 compares bigger,
                    // so that child is searched, and later leaves are reached through fLink.
                    if (comparison == 1 || comparison == 0)
                    {
                        foreach (KeyValuePair<UInt32, ExtentObject> record in GetAdditionalDataStream<ExtentKey, ExtentObject>(next, fileID))
                        {
                            yield return record;
                        }
                        lastKeyBigger = true;
                        break;
                    }

                    next = candidate;
                }

                //we've found a bigger key, the subtree before it has already been walked.
                if (lastKeyBigger) yield break;

                //if we haven't found a bigger key, next points to the last record present in this node:
                //the file's records are in its subtree, and the leaves' forward links lead on from there
                foreach (KeyValuePair<UInt32, ExtentObject> record in GetAdditionalDataStream<ExtentKey, ExtentObject>(next, fileID))
                {
                    yield return record;
                }

                yield break;
            }
            else if (node.kind == unchecked((byte)BTreeNodeKind.btLeafNode))
            {
                ExtentKey key;
                Int32 comparison;
                UInt32 startBlock;
                ExtentObject extentRecord;
                var lastKeyBigger = false;
                foreach (UInt16 offsetToRecord in offsetsToRecords)
                {
                    key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentKey), offsetToRecord);
                    comparison = CompareKeys(key, fileID);
                    // A match yields the key's startBlock paired with the extent record parsed
                    // directly after the key; keys below fileID are skipped.
                    if (comparison == 0)
                    {
                        startBlock = Convert.ToUInt32(key.GetType().GetField("startBlock").GetValue(key));
                        extentRecord = ((ExtentObject)CustomMarshaler.PtrToStructure(nodeData.Data, typeof(ExtentObject), offsetToRecord + CustomMarshaler.SizeOf(key)));

                        yield return new KeyValuePair<uint, ExtentObject>(startBlock, extentRecord);
                    }
                    else if (comparison == 1)
                    {
                        lastKeyBigger = true;
                        break;
                    }
                }

                // The search ends at the first bigger key or at a leaf with no forward link;
                // otherwise the file's records may continue in the next leaf.
                if (lastKeyBigger || node.fLink == 0) yield break;

                foreach (KeyValuePair<UInt32, ExtentObject> record in GetAdditionalDataStream<ExtentKey, ExtentObject>(node.fLink, fileID))
                {
                    yield return record;
                }
            }
        }

        /// <summary>
        /// Returns -1, 0 or 1 by comparing file IDs only. The exception is a key for the same file
        /// with a nonzero forkType, which counts as bigger, so only data-fork records (forkType 0)
        /// match and the leaf walk stops where the file's other fork records begin.
        /// </summary>
        private Int32 CompareKeys<ExtentKey>(ExtentKey originalKey, UInt32 fileID)
        {
            UInt32 currentFileID = Convert.ToUInt32(originalKey.GetType().GetField("fileID").GetValue(originalKey));
            var forkType = Convert.ToByte(originalKey.GetType().GetField("forkType").GetValue(originalKey));
            if (forkType != 0 && currentFileID == fileID) return 1;
            if (currentFileID < fileID) return -1;
            else if (currentFileID == fileID) return 0;
            else return 1;
        }

    }
}
