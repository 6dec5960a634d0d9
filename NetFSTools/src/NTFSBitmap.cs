using System;

namespace NetFSTools
{
	/// <summary> The $Bitmap metafile of an NTFS volume (MFT record 6): one bit per cluster, set when the cluster is in use </summary>
	public class NTFSBitmap : NTFSFile
	{
	}
}
