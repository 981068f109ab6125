using System;
using System.IO;
using UnityEngine;

namespace JalnoNor.AssetForge
{
	/// <summary>
	/// Picking, reading and checking a panorama image: size limits against what the
	/// graphics card can decode and what painting can afford, the equirectangular aspect
	/// rule, and a proportional downscale.
	/// </summary>
	public static class PanoramaImage
	{
		public const float MinAspect = 1.6f;
		public const float MaxAspect = 2.4f;
		public const int MaxWidth = 8192;
		public const int MaxHeight = 4096;
		public const int WarnWidth = 4096;
		public const int WarnHeight = 2048;

		/// <summary>The upper bound on texture size believed from the graphics card.</summary>
		public const int MaxTextureDimension = 16384;

		/// <summary>Full-size buffers the canvas keeps besides its layers: paint input,
		/// composite and active layer.</summary>
		public const int WorkingBufferCount = 3;

		/// <summary>True when this size is beyond painting on, or beyond what the card can decode.</summary>
		public static bool ExceedsCanvasLimits(int w, int h, out string error)
		{
			error = "";
			string memory;
			// The memory budget is checked before the decode ceiling, so an image failing both
			// reports the memory message.
			if (!FitsMemoryBudget(w, h, out memory))
			{
				error = memory;
				return true;
			}
			return ExceedsDecodableSize(w, h, out error);
		}

		/// <summary>True when either side is longer than the card can decode.</summary>
		public static bool ExceedsDecodableSize(int w, int h, out string error)
		{
			error = "";
			int ceiling = DecodableDimension();
			if (w <= ceiling && h <= ceiling) return false;

			error = "This image is " + w + " x " + h + " pixels, and no image with a side longer than "
				+ ceiling + " pixels can be opened at all. That ceiling is how WIDE a single image is allowed to be - it comes from the graphics hardware, it is the same on every card, "
				+ "and more video memory does not raise it. JalnoNor cannot even open "
				+ "this one in order to shrink it, because the shrink happens after the image is opened. It would not be paintable at this size anyway: "
				+ CostSentence(w, h) + " Resize it to " + MaxWidth + " x " + MaxHeight
				+ " or smaller in an image editor first - nothing was opened.";
			return true;
		}

		/// <summary>The longest side this card can load, capped at MaxTextureDimension.</summary>
		public static int DecodableDimension()
		{
			int max = SystemInfo.maxTextureSize;
			// A non-positive report from the card is treated as the cap itself.
			if (max <= 0) return MaxTextureDimension;
			return Mathf.Min(max, MaxTextureDimension);
		}

		/// <summary>The proportional size that fits within MaxWidth x MaxHeight. False when the
		/// size is unusable or already fits.</summary>
		public static bool SuggestedFitSize(int w, int h, out int fitW, out int fitH)
		{
			fitW = w; fitH = h;
			if (w <= 0 || h <= 0) return false;
			if (w <= MaxWidth && h <= MaxHeight) return false;
			// The tighter of the two scales keeps the aspect ratio; 10000 x 4000 scales by 0.8192
			// to 8192 x 3277.
			float scale = Mathf.Min((float)MaxWidth / w, (float)MaxHeight / h);
			fitW = Mathf.Max(1, Mathf.RoundToInt(w * scale));
			fitH = Mathf.Max(1, Mathf.RoundToInt(h * scale));
			// Clamps guard against rounding pushing a side one pixel past the limit.
			if (fitW > MaxWidth) fitW = MaxWidth;
			if (fitH > MaxHeight) fitH = MaxHeight;
			return true;
		}

		/// <summary>A resized copy of a texture, blitted bilinearly through a temporary render target.
		/// The source's wrap and filter modes are restored afterwards, and the copy carries the
		/// source's name.</summary>
		public static Texture2D Downscale(Texture2D src, int width, int height)
		{
			if (src == null || width <= 0 || height <= 0) return null;

			var oldWrap = src.wrapMode;
			var oldFilter = src.filterMode;
			// Clamp prevents the bilinear blit from bleeding the opposite edge in at the borders.
			src.wrapMode = TextureWrapMode.Clamp;
			src.filterMode = FilterMode.Bilinear;

			RenderTexture scratch = RenderTexture.GetTemporary(width, height, 0,
				RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
			// The active render target is saved because ReadPixels reads from whichever one is
			// active and the caller's must be restored.
			RenderTexture was = RenderTexture.active;

			Graphics.Blit(src, scratch);

			Texture2D output = new Texture2D(width, height, TextureFormat.RGBA32, false);
			RenderTexture.active = scratch;
			output.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
			output.Apply(false);

			// Restore happens before the temporary target is released, so the active target never
			// points at freed memory.
			RenderTexture.active = was;
			RenderTexture.ReleaseTemporary(scratch);

			src.wrapMode = oldWrap;
			src.filterMode = oldFilter;
			output.name = src.name;
			output.wrapMode = TextureWrapMode.Clamp;
			return output;
		}

		/// <summary>Pick a file and decode it. Null on a cancel or a refusal.</summary>
		public static Texture2D PickOne(string dialogTitle, out string error)
		{
			error = "";
			string path = PickPath(dialogTitle);
			if (path == null) return null;
			return LoadFromPath(path, out error);
		}

		public static string PickPath(string dialogTitle)
		{
			TriLibCore.SFB.ExtensionFilter[] filters = ImageFileExtensions.Filters("Panorama Images");
			// The shared remembered start folder for image dialogs.
			string startFolder = ImageDialogFolder.Start();
			var items = NativeDialogs.OpenFilePanel(
				string.IsNullOrEmpty(dialogTitle) ? "Choose a Panorama" : dialogTitle,
				startFolder == null ? "" : startFolder, filters, false);
			if (items == null || items.Count == 0) return null;
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i] != null && items[i].HasData && !string.IsNullOrEmpty(items[i].Name)) return items[i].Name;
			}
			return null;
		}

		/// <summary>The pixel size a file declares in its header, read from its first 64 KB.
		/// False when it cannot be read.</summary>
		public static bool PeekSize(string path, out int width, out int height)
		{
			width = 0;
			height = 0;
			if (string.IsNullOrEmpty(path)) return false;
			try
			{
				return ImageHeaderSize.TryReadFromBytes(ReadHead(path, 65536), out width, out height);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static byte[] ReadHead(string path, int max)
		{
			using (FileStream fs = File.OpenRead(path))
			{
				// Files shorter than max give a shorter buffer; a read that ends early returns
				// only the bytes actually read.
				int count = (int)Math.Min(max, fs.Length);
				byte[] buf = new byte[count];
				int got = 0;
				while (got < count)
				{
					int n = fs.Read(buf, got, count - got);
					if (n <= 0) break;
					got += n;
				}
				if (got == count) return buf;
				byte[] trimmed = new byte[got];
				Array.Copy(buf, trimmed, got);
				return trimmed;
			}
		}

		public static Texture2D LoadFromPath(string path, out string error)
		{
			// The brushes' rule: nothing past the painting cap opens.
			return LoadFromPath(path, false, out error);
		}

		/// <summary>With allowOverPaintCap only the decode ceiling is checked; otherwise the
		/// painting limits apply as well.</summary>
		public static Texture2D LoadFromPath(string path, bool allowOverPaintCap, out string error)
		{
			error = "";
			if (string.IsNullOrEmpty(path))
			{
				error = "No image file was chosen.";
				return null;
			}

			try
			{
				byte[] bytes = File.ReadAllBytes(path);
				int dw, dh;
				// When the header cannot be read the size checks are skipped and the decoder alone
				// decides.
				if (ImageHeaderSize.TryReadFromBytes(bytes, out dw, out dh))
				{
					bool over = allowOverPaintCap
						? ExceedsDecodableSize(dw, dh, out error)
						: ExceedsCanvasLimits(dw, dh, out error);
					// Refusing on the header size avoids decoding a texture too large for the card
					// or the budget.
					if (over) return null;
				}
				Texture2D tex = ImageFileLoader.LoadFromBytes(bytes, path);
				if (tex == null)
				{
					error = ImageFileLoader.LastError + "\n\nJalnoNor reads images up to " + MaxWidth + " x " + MaxHeight
						+ " - re-export or resize the file and try again.";
					return null;
				}
				tex.wrapMode = TextureWrapMode.Clamp;
				return tex;
			}
			catch (Exception e)
			{
				error = "JalnoNor could not open this image: " + Path.GetFileName(path)
					+ ". Check that the file still exists and is not open in another program. Details: " + e.Message;
				return null;
			}
		}

		public static bool IsPanoramaAspect(int w, int h)
		{
			if (w <= 0 || h <= 0) return false;
			float aspect = (float)w / h;
			return aspect >= MinAspect && aspect <= MaxAspect;
		}

		/// <summary>Why a size cannot be a panorama: the dimensions, the width to height ratio and
		/// the accepted ratio range, naming the file when there is one.</summary>
		public static string AspectError(int w, int h)
		{
			return AspectError(w, h, null);
		}

		public static string AspectError(int w, int h, string path)
		{
			string file = string.IsNullOrEmpty(path) ? "This image" : Path.GetFileName(path);
			// A zero height shows a ratio of 0 instead of dividing by zero.
			float ratio = h > 0 ? (float)w / h : 0f;
			return file + " is " + w + " x " + h + " (ratio " + ratio.ToString("0.00")
				+ ":1), which is not an equirectangular panorama: JalnoNor needs an image about twice as wide as it is tall (ratio "
				+ MinAspect.ToString("0.00") + " to " + MaxAspect.ToString("0.00")
				+ ", for example 4096 x 2048). Nothing was opened.";
		}

		/// <summary>False when the size is unusable or larger than MaxWidth x MaxHeight. A size
		/// above WarnWidth x WarnHeight is allowed with a warning about its memory cost.</summary>
		public static bool FitsMemoryBudget(int w, int h, out string warning)
		{
			warning = "";
			if (w <= 0 || h <= 0)
			{
				warning = "This image has no usable size. Nothing was opened.";
				return false;
			}
			if (w > MaxWidth || h > MaxHeight)
			{
				warning = "This panorama is " + w + " x " + h + ", which is more than JalnoNor will paint on. "
					+ CostSentence(w, h) + " The largest panorama JalnoNor accepts is "
					+ MaxWidth + " x " + MaxHeight + " (about " + FormatMemory(CanvasBytes(MaxWidth, MaxHeight))
					+ " a layer). Resize the image and try again - nothing was opened.";
				return false;
			}
			// Large, but on budget: allowed, and the cost is said.
			if (w > WarnWidth || h > WarnHeight)
			{
				warning = "Large panorama (" + w + " x " + h + "). " + CostSentence(w, h)
					+ " Keep the layer count low on this one.";
			}
			return true;
		}

		/// <summary>The whole-megabyte size of one full-size buffer at these dimensions.</summary>
		public static int PerLayerMegabytes(int w, int h)
		{
			return (int)(CanvasBytes(w, h) / (1024 * 1024));
		}

		/// <summary>One full-size 4-bytes-per-pixel buffer at these dimensions, in bytes.</summary>
		public static long CanvasBytes(int w, int h)
		{
			// The long cast comes first so that 8192 x 4096 x 4 does not overflow int arithmetic.
			return w * (long)h * 4;
		}

		/// <summary>The memory bill: one layer, the working buffers, and the image with five layers.</summary>
		public static string CostSentence(int w, int h)
		{
			long single = CanvasBytes(w, h);
			long working = single * WorkingBufferCount;
			// The total is working buffers, the image and five layers, that is 9 full buffers; at
			// 4096 x 2048 that is 9 x 32 MB = 288 MB.
			long total = working + single + single * 5; // image + five layers
			return "At " + w + " x " + h + ", one paint layer is about " + FormatMemory(single)
				+ " and the canvas keeps " + WorkingBufferCount + " more full-size buffers of its own (paint input, composite, active layer) - about " + FormatMemory(working) + " before you add a single layer. "
+ "With the image itself and five layers that is roughly " + FormatMemory(total) + " of graphics memory.";
		}

		public static string FormatMemory(long bytes)
		{
			if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024f * 1024f * 1024f)).ToString("0.0") + " GB";
			// Below 1 GB, megabytes are shown truncated to whole numbers, so anything under 1 MB
			// reads as 0 MB.
			return (bytes / (1024L * 1024)).ToString() + " MB";
		}
	}
}
