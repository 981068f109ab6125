/*
 * Splits a byte range into a tree of LwoChunk records. Each 8-byte header (4-character tag, 32-bit
 * size) yields one chunk. FORM chunks recurse into their body, and odd-length plain chunks skip
 * one pad byte. FindFirst searches that tree depth-first, TryGetPayload picks a chunk's data
 * range, and DumpTree renders the tree as indented text.
 */
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Generic IFF chunk walker: splits a byte range into chunks and nested FORMs.
/// </summary>
public static class LwoChunkWalker {
	/// <summary>
	/// Recursion cap: a FORM nested deeper than this gets an empty child list instead of deeper
	/// recursion.
	/// </summary>
	public const int MaxDepth = 64;

	/* Parses a run of chunks in bytes[start, end). */
	public static List<LwoChunk> Walk(byte[] bytes, int start, int end, int depth = 0) {
		var blocks = new List<LwoChunk>();
		if (bytes == null || depth > MaxDepth) {
			return blocks;
		}

		if (start < 0) {
			start = 0;
		}
		if (end > bytes.Length) {
			end = bytes.Length;
		}

		int off = start;
		while (off + 8 <= end) {
			int chunkStart = off;
			string tag = LwoReader.ReadID4(bytes, ref off);
			uint size = LwoReader.ReadU4(bytes, ref off);
			// A declared size that runs past end stops the walk; chunks already read are still
			// returned.
			if (size > (uint)(end - off)) {
				break;
			}

			var block = new LwoChunk();
			block.tag = tag;

			if (tag == "FORM") {
				// A FORM needs at least 4 bytes for its type ID, so anything smaller ends the
				// walk.
				if (size < 4) {
					break;
				}
				// The body runs from here to formEnd + size. For example, size 20 holds the 4-byte
				// type plus 16 bytes of child chunks.
				int formEnd = off;
				block.isForm = true;
				block.formType = LwoReader.ReadID4(bytes, ref off);
				block.dataStart = off;
				block.dataLength = (int)size - 4;
				block.children = Walk(bytes, block.dataStart, formEnd + (int)size, depth + 1);
				// Jump past the whole FORM however far its children parsed; FORMs take no pad byte
				// here.
				off = formEnd + (int)size;
			}
			else {
				block.dataStart = off;
				block.dataLength = (int)size;
				off += (int)size;
			}

			/* Chunks are 2-byte aligned: a pad byte follows odd-length chunks. */
			if ((block.dataLength & 1) != 0 && !block.isForm && off < end) {
				off++;
			}

			blocks.Add(block);

			if (off <= chunkStart) {
				break; /* defensive: never loop without consuming bytes */
			}
		}
		return blocks;
	}

	/// <summary>
	/// Depth-first pre-order search on Kind(): a matching parent is returned before any of its
	/// children.
	/// </summary>
	public static LwoChunk FindFirst(List<LwoChunk> blocks, string kind) {
		if (blocks == null) {
			return null;
		}
		for (int i = 0; i < blocks.Count; i++) {
			if (blocks[i].Kind() == kind) {
				return blocks[i];
			}
			var found = FindFirst(blocks[i].children, kind);
			if (found != null) {
				return found;
			}
		}
		return null;
	}

	public static bool TryGetPayload(LwoChunk block, out int payloadStart, out int payloadLength) {
		payloadStart = 0;
		payloadLength = 0;
		if (block == null) {
			return false;
		}

		if (!block.isForm) {
			payloadStart = block.dataStart;
			payloadLength = block.dataLength;
			return true;
		}

		// For a FORM, the payload is the first anonymous child's range; with none, the result is
		// false with zeroed outputs.
		for (int i = 0; i < block.children.Count; i++) {
			if (block.children[i].IsAnonymous()) {
				payloadStart = block.children[i].dataStart;
				payloadLength = block.children[i].dataLength;
				return true;
			}
		}
		return false;
	}

	public static string DumpTree(List<LwoChunk> blocks) {
		var sb = new StringBuilder();
		DumpInto(sb, blocks, 0);
		return sb.ToString();
	}

	private static void DumpInto(StringBuilder sb, List<LwoChunk> blocks, int depth) {
		if (blocks == null) {
			return;
		}
		for (int i = 0; i < blocks.Count; i++) {
			var block = blocks[i];
			sb.Append(' ', depth * 2);
			if (block.isForm) {
				sb.Append("FORM ").Append(block.formType);
			}
			else if (block.IsAnonymous()) {
				sb.Append("(anon)");
			}
			else {
				sb.Append(block.tag);
			}
			sb.Append("  [").Append(block.dataLength).Append(" bytes @ ").Append(block.dataStart).Append("]\n");
			DumpInto(sb, block.children, depth + 1);
		}
	}
}
