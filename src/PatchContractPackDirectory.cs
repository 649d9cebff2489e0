/*
 * Reads a pack's tag and format version (2, 3 or 4) from the start of the stream. It then reads
 * the flags, size and directory offset at byte 20 and checks that the directory's file count fits
 * in the bytes that follow. The caller's stream stays open, but its position is left wherever
 * reading stopped.
 */
using System.IO;
using System.Text;

internal static partial class PatchContract {
	/// <summary>
	/// Checks that the .pck header and file directory lie inside the source.
	/// With checkEntries, also walks the directory entries of a non-sparse pack.
	/// </summary>
	internal static bool HasReadablePackDirectory(Stream source, bool checkEntries = false) {
		// The ASCII tag GDPC read as a little-endian integer.
		const uint Magic = 0x43504447;
		const uint Version2 = 2;
		const uint Version3 = 3;
		const uint Version4 = 4;
		const uint Sparse = 1;
		const uint Relative = 4;
		const long HeaderSize = 20;
		const long PackInfoSize = 76;
		const long DirectoryEntrySize = 40;
		long length = source.Length;
		// The smallest acceptable stream is 100 bytes: the header, the pack info and a 4-byte file
		// count.
		if (length < HeaderSize + PackInfoSize + 4) return false;
		source.Position = 0;
		using (var reader = new BinaryReader(source, Encoding.UTF8, true)) {
			if (reader.ReadUInt32() != Magic) return false;
			uint version = reader.ReadUInt32();
			if (version != Version2 && version != Version3 && version != Version4) return false;
			source.Position = HeaderSize;
			uint flags = reader.ReadUInt32();
			ulong size = reader.ReadUInt64();
			// Version 2 stores no directory offset; its directory starts right after the pack
			// info, at byte 96.
			ulong offset = version == Version2 ? (ulong)(HeaderSize + PackInfoSize)
			: reader.ReadUInt64();
			if (size > (ulong)length || offset < HeaderSize + PackInfoSize
			|| offset > (ulong)(length - 4)) return false;
			if (version != Version2 && (flags & Relative) == 0 && offset < size) return false;
			source.Position = (long)offset;
			uint files = reader.ReadUInt32();
			// In version 2, a size past the directory start marks where entries must end;
			// otherwise they may run to the stream end.
			long dataEnd = version == Version2 && size > offset ? (long)size : length;
			long remaining = dataEnd - source.Position;
			// Each entry takes at least 40 bytes, so 400 bytes left allows at most 10 files.
			if (remaining < 0 || files > remaining / DirectoryEntrySize) return false;
			// Sparse packs skip the entry walk and pass on the count check alone.
			if (!checkEntries || (flags & Sparse) != 0) return true;
			for (uint file = 0; file < files; file++) {
				if (dataEnd - source.Position < DirectoryEntrySize) return false;
				uint pathLength = reader.ReadUInt32();
				// Each entry is a 4-byte path length, the path and 36 more bytes. The path must be
				// non-empty and, with those 36 bytes, end before dataEnd.
				if (pathLength == 0 || pathLength > dataEnd - source.Position - 36) {
					return false;
				}
				source.Seek(pathLength + 36L, SeekOrigin.Current);
			}
			return true;
		}
	}
}
