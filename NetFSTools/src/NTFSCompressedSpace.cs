using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// The virtual clusters of a non-resident NTFS attribute over the volume, through its extent list.
	/// A compression unit (2^CompressionUnit clusters) that holds real clusters followed by sparse ones is
	/// LZNT1-compressed and is read decompressed; plain and sparse runs pass through.
	/// </summary>
	public class NTFSCompressedSpace : IClusterSpace
	{
		private const int LZNT1_CHUNK_SIZE = 4096;

		private MappedClusterSpace __Mapped;
		private uint __UnitClusters;
		/// <summary>
		/// ulong.MaxValue means no unit is cached. One decompressed unit is kept, so reads that
		/// stay within a unit decompress it only once.
		/// </summary>
		private ulong __CachedUnit = ulong.MaxValue;
		private byte[] __CachedUnitData;

		public NTFSCompressedSpace(IClusterSpace Volume, ExtentList Map, byte CompressionUnit)
		{
			__Mapped = new MappedClusterSpace(Volume, Map);
			// CompressionUnit is a power-of-two exponent: 4 gives 16 clusters per unit.
			__UnitClusters = 1u << CompressionUnit;
		}

		public uint ClusterSize { get { return __Mapped.ClusterSize; } }

		public ulong ClusterCount { get { return __Mapped.ClusterCount; } }

		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
			uint Done = 0;
			while (Done < ClusterCount)
			{
				ulong VCN = StartCluster + Done;
				ulong Unit = VCN / __UnitClusters;
				// Each pass stops at a unit boundary. With 16-cluster units, VCN 20 and 30
				// clusters left: Unit 1, Count = min(30, 32 - 20) = 12.
				uint Count = (uint)Math.Min(ClusterCount - Done, (Unit + 1) * __UnitClusters - VCN);
				uint RealClusters;
				if (__IsCompressedUnit(Unit, out RealClusters))
				{
					if (Unit != __CachedUnit)
					{
						// Only the real clusters, which lead the unit, hold compressed bytes.
						Segment Compressed = new Segment((long)RealClusters * ClusterSize);
						__Mapped.ReadClusters(Unit * __UnitClusters, RealClusters, Compressed);
						byte[] Input = new byte[Compressed.Size];
						Marshal.Copy(Compressed.Data, Input, 0, Input.Length);
						// The buffer spans the whole unit. Whatever the chunks do not fill stays
						// zero.
						__CachedUnitData = new byte[__UnitClusters * ClusterSize];
						DecompressLZNT1(Input, __CachedUnitData);
						__CachedUnit = Unit;
					}
					Marshal.Copy(__CachedUnitData, (int)((VCN - Unit * __UnitClusters) * ClusterSize),
						Destination.Data + (int)(Done * ClusterSize), (int)(Count * ClusterSize));
				}
				else
					__Mapped.ReadClusters(VCN, Count, new Segment(Destination, Done * ClusterSize, Count * ClusterSize));
				Done += Count;
			}
		}

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			throw new Exception("Not implemented");
		}

		/// <summary> A unit is compressed when it is mapped whole and holds both real and sparse clusters </summary>
		private bool __IsCompressedUnit(ulong Unit, out uint RealClusters)
		{
			ExtentList Map = __Mapped.Mapping;
			uint SparseClusters = 0;
			RealClusters = 0;
			for (ulong VCN = Unit * __UnitClusters; VCN < (Unit + 1) * __UnitClusters; VCN++)
			{
				// A cluster outside the mapping makes the unit pass through unchanged.
				int Index = Map.MappingIndexFor(VCN);
				if (Index < 0)
					return false;
				if (Map[Index].Tag == ExtentList.NONE_CLUSTER)
					SparseClusters++;
				else
					RealClusters++;
			}
			// A unit that is all real or all sparse is read as is.
			return RealClusters > 0 && SparseClusters > 0;
		}

		/// <summary>
		/// Decompresses LZNT1 chunks from Input into Output: each chunk stands for 4096 bytes of output,
		/// what a chunk does not fill stays zero; a zero chunk header ends the data.
		/// </summary>
		private static void DecompressLZNT1(byte[] Input, byte[] Output)
		{
			int In = 0;
			int ChunkStart = 0;
			while (In + 2 <= Input.Length && ChunkStart < Output.Length)
			{
				// The header is little-endian. Bit 15 marks a compressed chunk. The low 12 bits
				// hold the chunk's total length minus 3. Header 0xB005 gives an 8-byte chunk that
				// includes the 2-byte header.
				int Header = Input[In] | (Input[In + 1] << 8);
				if (Header == 0)
					break;
				int ChunkEnd = Math.Min(In + 3 + (Header & 0xFFF), Input.Length);
				int Out = ChunkStart;
				int OutEnd = Math.Min(ChunkStart + LZNT1_CHUNK_SIZE, Output.Length);
				In += 2;
				// A chunk without bit 15 is copied verbatim.
				if ((Header & 0x8000) == 0)
					Array.Copy(Input, In, Output, Out, Math.Min(ChunkEnd - In, OutEnd - Out));
				else
				{
					while (In < ChunkEnd && Out < OutEnd)
					{
						// Each flag byte covers up to eight following items, low bit first: 0 is a
						// literal byte, 1 is a two-byte copy token.
						int Flags = Input[In++];
						for (int Bit = 0; Bit < 8 && In < ChunkEnd && Out < OutEnd; Bit++, Flags >>= 1)
						{
							if ((Flags & 1) == 0)
							{
								Output[Out++] = Input[In++];
								continue;
							}
							if (In + 2 > ChunkEnd)
								throw new NTFSException("LZNT1: truncated copy token");
							int Token = Input[In] | (Input[In + 1] << 8);
							In += 2;
							// the more of the chunk is written, the more bits the back offset takes
							int LengthBits = 12;
							// Up to 16 bytes written, length takes 12 bits. At 17 bytes written,
							// Pos is 16 and length takes 11. The offset gets the remaining 16 -
							// LengthBits bits.
							for (int Pos = Out - ChunkStart - 1; Pos >= 0x10; Pos >>= 1)
								LengthBits--;
							int Offset = (Token >> LengthBits) + 1;
							int Length = (Token & ((1 << LengthBits) - 1)) + 3;
							// Chunks are decompressed independently, so a copy may not reach
							// before the chunk start.
							if (Offset > Out - ChunkStart)
								throw new NTFSException("LZNT1: copy from before the chunk start");
							// Byte by byte, so an overlapping copy (Offset < Length) repeats the
							// bytes it has just written.
							for (; Length > 0 && Out < OutEnd; Length--, Out++)
								Output[Out] = Output[Out - Offset];
						}
					}
				}
				// Input skips to the end of this chunk. Output always advances a full 4096, even
				// after a short chunk.
				In = ChunkEnd;
				ChunkStart += LZNT1_CHUNK_SIZE;
			}
		}
	}
}
