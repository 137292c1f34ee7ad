/*
 * Compares two saved captures of one Revit view pixel by pixel and returns a coloured diff image
 * with pixel counts, the changed region and the element ids that appeared or disappeared.
 * LoadCapture yields the (record, directory) pair that CompareCaptures takes. CompareCaptures
 * decodes each capture's image.png into ARGB arrays with LoadBitmap and ReadPixels, builds the
 * diff, then writes it back with WritePixels and EncodePng. It shrinks the diff for inline return
 * with InlinePng. The same handler drains a request queue shared with its creator when Revit
 * raises the external event. Each MCP request goes through Dispatch: protocol methods are answered
 * without Revit, and resources, prompts and tools need an active document.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
	/// <summary>
	/// The queue is held, not copied; Execute drains whatever the owner of this queue has enqueued.
	/// </summary>
	public RequestHandler(ConcurrentQueue<PendingRequest> queue)
	{
		pendingRequests = queue;
	}

	/// <summary>
	/// Walks every pixel of the before image, maps it into the after image through the two
	/// projection frames, and classifies it as added line, removed line, recoloured, unchanged or
	/// outside the after image. The diff PNG is written into the after capture's directory under a
	/// fresh cmp- id.
	/// </summary>
	private static ImageToolResult CompareCaptures(
		(CaptureRecord Record, string Directory) beforeCapture,
		(CaptureRecord Record, string Directory) afterCapture)
	{
		var (before, beforeDir) = beforeCapture;
		var (after, afterDir) = afterCapture;
		// Pixel mapping only makes sense between captures of one view, so mismatched view ids are
		// rejected before any file is read.
		if (before.ViewId != after.ViewId)
			throw new InvalidOperationException("Compare two captures of the same view.");
		// The frames carry the origin and axes needed to turn pixels into model coordinates;
		// without them no mapping is possible.
		var beforeFrame = before.Frame ?? throw new InvalidOperationException("The before capture has no projection frame.");
		var afterFrame = after.Frame ?? throw new InvalidOperationException("The after capture has no projection frame.");
		var state = new ComparisonState { Source = beforeFrame, Target = afterFrame };
		// Each pixel of the before image is mapped through model space into the after image,
		// so a pan between the captures does not show up as a change.
		{
			// Right and Up of both frames must be nearly parallel (dot at least 0.9999); only
			// panning is compensated, so any rotation aborts the comparison.
			double rightDot = beforeFrame.Right[0] * afterFrame.Right[0] + beforeFrame.Right[1] * afterFrame.Right[1] + beforeFrame.Right[2] * afterFrame.Right[2];
			double upDot = beforeFrame.Up[0] * afterFrame.Up[0] + beforeFrame.Up[1] * afterFrame.Up[1] + beforeFrame.Up[2] * afterFrame.Up[2];
			if (rightDot < 0.9999 || upDot < 0.9999)
				throw new InvalidOperationException("The view was rotated between the captures; capture both with the same orientation.");
		}
		using var beforeBitmap = LoadBitmap(File.ReadAllBytes(Path.Combine(beforeDir, "image.png")));
		using var afterBitmap = LoadBitmap(File.ReadAllBytes(Path.Combine(afterDir, "image.png")));
		var beforePixels = ReadPixels(beforeBitmap);
		var afterPixels = ReadPixels(afterBitmap);
		// The output grid follows the before image; the after image may have a different size,
		// which the bounds checks below handle.
		int width = beforeBitmap.Width, height = beforeBitmap.Height;
		var output = new int[width * height];
		// OffsetU/OffsetV give each frame origin's coordinate along its own axes, so the
		// differences are how far the view panned along Right and Up between the captures.
		state.shiftU = OffsetU(beforeFrame) - OffsetU(afterFrame);
		state.shiftV = OffsetV(beforeFrame) - OffsetV(afterFrame);
		var inAfterImage = new bool[width * height];
		var afterLines = new bool[width * height];
		var beforeLines = new bool[width * height];
		var colourChanged = new bool[width * height];
		var afterHasLine = new bool[afterPixels.Length];
		// A pixel counts as line ink when its luma is below 200, e.g. pure red 0xFFFF0000 has luma
		// 76 and counts, light grey 210 does not.
		for (int i = 0; i < afterPixels.Length; i++)
			afterHasLine[i] = Luma(afterPixels[i]) < 200;
		for (int displayV = 0; displayV < height; displayV++)
		{
			// Each before row covers a span of after rows; its centre picks the single after pixel
			// used for the colour test.
			int firstRow = state.ToRow(displayV);
			// Math.Max keeps at least one after row in the span even when both edges map to the
			// same row.
			int endRow = Math.Max(firstRow + 1, state.ToRow(displayV + 1));
			int centreRow = state.ToRow(displayV + 0.5);
			for (int displayU = 0; displayU < width; displayU++)
			{
				int i = displayV * width + displayU;
				int firstColumn = state.ToColumn(displayU);
				int endColumn = Math.Max(firstColumn + 1, state.ToColumn(displayU + 1));
				int centreColumn = state.ToColumn(displayU + 0.5);
				// Only the centre decides whether a pixel is compared; its span may still reach
				// past the after image edges and is clipped in the loops below.
				if (centreColumn < 0 || centreRow < 0 || centreColumn >= afterBitmap.Width || centreRow >= afterBitmap.Height)
					continue;                                   // outside the after image: not compared
				inAfterImage[i] = true;
				beforeLines[i] = Luma(beforePixels[i]) < 200;
				// The outer condition stops scanning once a line pixel is found, because the break
				// only leaves the inner loop.
				for (int v = Math.Max(0, firstRow); v < Math.Min(afterBitmap.Height, endRow) && !afterLines[i]; v++)
				for (int u = Math.Max(0, firstColumn); u < Math.Min(afterBitmap.Width, endColumn); u++)
					if (afterHasLine[v * afterBitmap.Width + u]) { afterLines[i] = true; break; }
				int j = centreRow * afterBitmap.Width + centreColumn;
				// ColorDistance is the largest channel difference, so white against 0xFFE0E0FF
				// (difference 31) stays unchanged, while a change above 48 in any channel counts.
				colourChanged[i] = ColorDistance(beforePixels[i], afterPixels[j]) > 48;
			}
		}
		// Lines within two pixels of a line in the other capture count as unchanged.
		var nearBeforeLine = Dilate(beforeLines, width, height, 2);
		var nearAfterLine = Dilate(afterLines, width, height, 2);
		long changedPixels = 0, added = 0, removed = 0, outside = 0;
		// Sentinels: right stays -1 when no pixel changes, which later leaves changedRegion null.
		int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
		for (int v = 0; v < height; v++)
		for (int u = 0; u < width; u++)
		{
			int i = v * width + u, faded = Fade(beforePixels[i]);
			if (!inAfterImage[i])
			{
				outside++;
				// Keeps the top three bits of red and green and sets the low five bits of blue,
				// e.g. faded grey 240 becomes (224, 224, 255).
				output[i] = unchecked((int)0xFF000000) | (faded & 0x00E0E0FF) | 0x1F; // blue tint: not compared
				continue;
			}
			int color;
			// Added is tested first; a pixel cannot be both added and removed here, since a before
			// line always lies inside its own dilation.
			if (afterLines[i] && !nearBeforeLine[i])
			{
				added++;
				color = unchecked((int)0xFF1A9E3A); // green: drawn only after
			}
			else if (beforeLines[i] && !nearAfterLine[i])
			{
				removed++;
				color = unchecked((int)0xFFD7263D); // red: drawn only before
			}
			else if (colourChanged[i] && !nearBeforeLine[i] && !nearAfterLine[i])
				color = unchecked((int)0xFFF29E1F); // orange: colour changed away from lines (fills, shading)
			else
			{
				output[i] = faded;
				continue;
			}
			changedPixels++;
			output[i] = color;
			left = Math.Min(left, u);
			top = Math.Min(top, v);
			right = Math.Max(right, u);
			bottom = Math.Max(bottom, v);
		}
		using var diff = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		WritePixels(diff, output);
		byte[] diffPng = EncodePng(diff);
		// The id is "cmp-" plus eight lowercase hex digits from four random bytes.
		string diffId = "cmp-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
		File.WriteAllBytes(Path.Combine(afterDir, diffId + ".png"), diffPng);
		// The full-size PNG stays on disk; only the returned copy may be scaled down, so inline
		// width and height can differ from the comparison size.
		var (image, inlineWidth, inlineHeight) = InlinePng(diffPng, width, height);
		state.beforeIds = before.VisibleElementIds.ToHashSet();
		state.afterIds = after.VisibleElementIds.ToHashSet();
		// Added ids follow the after capture's order, removed ids the before capture's order.
		long[] addedElementIds = after.VisibleElementIds.Where(state.IsNotInBefore).ToArray();
		long[] removedElementIds = before.VisibleElementIds.Where(state.IsNotInAfter).ToArray();
		// Bounding box of the changed pixels and its lower-left and upper-right corners in model metres.
		object changedRegion = null;
		// Pixel bounds are exclusive on the right and bottom. Image rows grow downward, so (left,
		// bottom + 1) is the lower-left model corner and (right + 1, top) the upper-right.
		if (right >= 0)
			changedRegion = new
			{
				pixels = new[] { left, top, right + 1, bottom + 1 },
				model = new[] { PointToMetres(state.ToWorldPoint(left, bottom + 1)), PointToMetres(state.ToWorldPoint(right + 1, top)) }
			};
		// differentFraction is 0 when every pixel lies outside the after image; otherwise e.g.
		// 1000 changed of 200000 compared gives 0.005. Id lists are capped at the first 500 each,
		// with totals beside them.
		return new ImageToolResult(new
		{
			bridgeContractVersion = BridgeContractVersion,
			method = "m",
			diffId,
			beforeCapture = before.CaptureId,
			afterCapture = after.CaptureId,
			view = new { id = before.ViewId, name = after.ViewName, type = after.ViewType },
			beforeModelRevision = before.ModelRevision,
			afterModelRevision = after.ModelRevision,
			sameModelRevision = before.ModelRevision == after.ModelRevision,
			comparison = new
			{
				width,
				height,
				comparedPixels = (long)width * height - outside,
				outsidePixels = outside,
				differentPixels = changedPixels,
				differentFraction = (long)width * height - outside == 0 ? 0 : Math.Round((double)changedPixels / ((long)width * height - outside), 6),
				added,
				removed,
				recolored = changedPixels - added - removed
			},
			changedRegion,
			elementIds = new
			{
				addedIds = addedElementIds.Take(500).ToArray(),
				removedIds = removedElementIds.Take(500).ToArray(),
				addedIdsTotal = addedElementIds.Length,
				removedIdsTotal = removedElementIds.Length
			},
			colors = "Before image faded; green = drawn only after, red = drawn only before (lines within 2 px of each other count as unchanged), orange = colour changed away from lines (fills, shading), blue tint = outside the after image (not compared). Pixels are compared in model-plane coordinates of the before frame.",
			image = new { sha256 = Sha256Hex(diffPng), width = inlineWidth, height = inlineHeight }
		}, image);

		// Dot product of the frame origin with its Right axis: the origin's position along that
		// axis.
		static double OffsetU(CaptureFrame frame) =>
			frame.Origin[0] * frame.Right[0] + frame.Origin[1] * frame.Right[1] + frame.Origin[2] * frame.Right[2];

		static double OffsetV(CaptureFrame frame) =>
			frame.Origin[0] * frame.Up[0] + frame.Origin[1] * frame.Up[1] + frame.Origin[2] * frame.Up[2];
	}

	/// <summary>
	/// Returns a mask that is true within radius pixels of any true pixel, measured as the larger
	/// of the horizontal and vertical distances. Rows are dilated first and columns then run on
	/// that result, so radius 2 grows one set pixel into a 5 by 5 square. Each pass remembers the
	/// nearest set index seen so far, so the cost is linear in the pixel count.
	/// </summary>
	private static bool[] Dilate(bool[] mask, int width, int height, int radius)
	{
		// Separable Chebyshev dilation: a pass along each row, then a pass along each column.
		var dilated = new bool[mask.Length];
		for (int v = 0; v < height; v++)
		{
			// Halved extremes start reach far out of range without overflowing in u - reach or
			// reach - u.
			int reach = int.MinValue / 2;
			for (int u = 0; u < width; u++)
			{
				if (mask[v * width + u]) reach = u;
				dilated[v * width + u] = u - reach <= radius;
			}
			reach = int.MaxValue / 2;
			for (int u = width - 1; u >= 0; u--)
			{
				if (mask[v * width + u]) reach = u;
				dilated[v * width + u] |= reach - u <= radius;
			}
		}
		var output = new bool[mask.Length];
		for (int u = 0; u < width; u++)
		{
			int reach = int.MinValue / 2;
			for (int v = 0; v < height; v++)
			{
				if (dilated[v * width + u]) reach = v;
				output[v * width + u] = v - reach <= radius;
			}
			reach = int.MaxValue / 2;
			for (int v = height - 1; v >= 0; v--)
			{
				if (dilated[v * width + u]) reach = v;
				output[v * width + u] |= reach - v <= radius;
			}
		}
		return output;
	}

	private static (CaptureRecord Record, string Directory) LoadCapture(JsonElement args, string property)
	{
		// A missing or non-string property is read as an empty string and goes through the same id
		// check.
		string id = args.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString() ?? "" : "";
		// Only an id matching CaptureIdPattern is combined with CaptureRoot into a directory path.
		if (!CaptureIdPattern.IsMatch(id))
			throw new InvalidOperationException($"{property} must be a capture id returned by revit_capture_view (cap-<16 hex>).");
		string directory = Path.Combine(CaptureRoot, id);
		string metadataPath = Path.Combine(directory, "capture.json");
		if (!File.Exists(metadataPath))
			throw new InvalidOperationException($"Capture {id} was not found; captures are kept for {CaptureRetention.Days} days.");
		// A JSON null in capture.json deserialises to null and is reported as unreadable.
		var record = JsonSerializer.Deserialize<CaptureRecord>(File.ReadAllText(metadataPath))
			?? throw new InvalidOperationException($"Capture {id} is unreadable.");
		return (record, directory);
	}

	/// <summary>
	/// Deletes cap-* folders older than CaptureRetention by creation time. Folders that cannot be
	/// deleted because of I/O or permission errors are skipped and named in warnings; other
	/// exceptions propagate.
	/// </summary>
	private static void PruneCaptures(ISet<string> warnings)
	{
		if (!Directory.Exists(CaptureRoot)) return;
		foreach (string directory in Directory.GetDirectories(CaptureRoot, "cap-*"))
		{
			if (DateTime.UtcNow - Directory.GetCreationTimeUtc(directory) < CaptureRetention) continue;
			try { Directory.Delete(directory, recursive: true); }
			catch (IOException) { warnings.Add("old_capture_not_deleted:" + Path.GetFileName(directory)); }
			catch (UnauthorizedAccessException) { warnings.Add("old_capture_not_deleted:" + Path.GetFileName(directory)); }
		}
	}

	private static (int Width, int Height) ImageSize(byte[] png)
	{
		using var bitmap = LoadBitmap(png);
		return (bitmap.Width, bitmap.Height);
	}

	/// <summary>
	/// Redraws the decoded image into a new 32bpp ARGB bitmap, so LockBits always sees that format.
	/// The copy also outlives the stream, which a GDI+ bitmap read from a stream would otherwise
	/// need kept open. Passing width and height to DrawImage draws at pixel size regardless of the
	/// file's DPI.
	/// </summary>
	private static Bitmap LoadBitmap(byte[] png)
	{
		using var stream = new MemoryStream(png);
		using var loaded = new Bitmap(stream);
		var bitmap = new Bitmap(loaded.Width, loaded.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		using var graphics = Graphics.FromImage(bitmap);
		graphics.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
		return bitmap;
	}

	private static byte[] EncodePng(System.Drawing.Image image)
	{
		using var stream = new MemoryStream();
		image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
		return stream.ToArray();
	}

	/// <summary>
	/// The first scale assumes PNG size tracks pixel area, so it takes the square root of the
	/// budget ratio with a 5% margin. For example, a PNG four times the budget at 2000x1000 first
	/// tries 950x475. Each further try shrinks by 0.8, for up to six attempts and never below 64
	/// pixels a side.
	/// </summary>
	private static (byte[] Png, int Width, int Height) InlinePng(byte[] png, int width, int height)
	{
		if (png.Length <= InlineImageBudgetBytes) return (png, width, height);
		using var captured = LoadBitmap(png);
		double scale = Math.Sqrt(InlineImageBudgetBytes / (double)png.Length) * 0.95;
		for (int attempt = 0; attempt < 6; attempt++)
		{
			int outWidth = Math.Max(64, (int)(width * scale));
			int outHeight = Math.Max(64, (int)(height * scale));
			using var scaled = new Bitmap(outWidth, outHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			{
				using var graphics = Graphics.FromImage(scaled);
				graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				graphics.DrawImage(captured, 0, 0, outWidth, outHeight);
			}
			byte[] bytes = EncodePng(scaled);
			if (bytes.Length <= InlineImageBudgetBytes) return (bytes, outWidth, outHeight);
			scale *= 0.8;
		}
		throw new InvalidOperationException("The captured image could not be reduced below the inline size limit; capture with a smaller pixelSize.");
	}

	/// <summary>
	/// Copies row by row because a locked row starts every Stride bytes, which need not equal Width
	/// times four. The result is row-major ARGB ints, indexed y * Width + x.
	/// </summary>
	private static int[] ReadPixels(Bitmap bitmap)
	{
		var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
			System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		try
		{
			var pixels = new int[bitmap.Width * bitmap.Height];
			for (int y = 0; y < bitmap.Height; y++)
				System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width, bitmap.Width);
			return pixels;
		} finally { bitmap.UnlockBits(data); }
	}

	private static void WritePixels(Bitmap bitmap, int[] pixels)
	{
		var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
			System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		try
		{
			for (int y = 0; y < bitmap.Height; y++)
				System.Runtime.InteropServices.Marshal.Copy(pixels, y * bitmap.Width, data.Scan0 + y * data.Stride, bitmap.Width);
		} finally { bitmap.UnlockBits(data); }
	}

	private static string Sha256Hex(byte[] bytes) =>
		Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

	/// <summary>
	/// Integer luma with weights 299/587/114 per thousand, ignoring alpha; white gives 255, black
	/// 0.
	/// </summary>
	private static int Luma(int argb) =>
		(((argb >> 16) & 0xff) * 299 + ((argb >> 8) & 0xff) * 587 + (argb & 0xff) * 114) / 1000;

	private static int ColorDistance(int first, int second) =>
		Math.Max(Math.Abs(((first >> 16) & 0xff) - ((second >> 16) & 0xff)),
			Math.Max(Math.Abs(((first >> 8) & 0xff) - ((second >> 8) & 0xff)), Math.Abs((first & 0xff) - (second & 0xff))));

	/// <summary>
	/// Keeps 35% of the darkness, e.g. luma 0 becomes grey 166 and luma 200 becomes 236, so changes
	/// drawn in colour stand out.
	/// </summary>
	private static int Fade(int argb)
	{
		int gray = 255 - (255 - Luma(argb)) * 35 / 100;
		return unchecked((int)0xFF000000) | (gray << 16) | (gray << 8) | gray;
	}

	/// <summary>
	/// Each dequeued item runs only if TryStart succeeds. Its result or exception goes to its own
	/// completion source, so one failing request does not stop the rest of the queue.
	/// </summary>
	public void Execute(UIApplication uiApplication)
	{
		while (pendingRequests.TryDequeue(out var item))
		{
			if (!item.TryStart()) continue;
			try { item.Completion.TrySetResult(Dispatch(uiApplication, item.Request)); }
			catch (Exception ex) { item.Completion.TrySetException(ex); }
		}
	}

	// Dispatches the methods that never call the Revit API.
	internal static JsonElement? DispatchWithoutRevit(JsonElement request)
	{
		// Returning null for any other method tells the caller to continue with Revit-side
		// handling.
		string method = request.TryGetProperty("method", out var methodElement) ? methodElement.GetString() : null;
		if (method == "initialize")
			return JsonSerializer.SerializeToElement(new {
				protocolVersion = "2025-06-18",
				capabilities = new {
					tools = new { },
					resources = new { listChanged = false, subscribe = false },
					prompts = new { listChanged = false }
				},
				serverInfo = new { name = "ai-forum-revit", version = "1.0.0" }
			});
		if (method == "notifications/initialized") return JsonSerializer.SerializeToElement<object?>(null);
		if (method == "tools/list") return JsonSerializer.SerializeToElement(new { tools = ListedTools() });
		if (method == "resources/list") return JsonSerializer.SerializeToElement(new { resources = Resources() });
		if (method == "prompts/list") return JsonSerializer.SerializeToElement(new { prompts = Prompts() });
		return null;
	}

	private static JsonElement Dispatch(UIApplication uiApplication, JsonElement request)
	{
		string method = request.GetProperty("method").GetString();
		var withoutRevit = DispatchWithoutRevit(request);
		if (withoutRevit is JsonElement result) return result;
		// Methods other than these three and the protocol ones above are rejected before the
		// active document is looked up.
		if (method is not ("tools/call" or "resources/read" or "prompts/get"))
			throw new InvalidOperationException("Unsupported MCP method.");
		var paramsElement = request.GetProperty("params");
		var document = uiApplication.ActiveUIDocument?.Document;
		if (document == null) throw new InvalidOperationException("No active Revit document.");
		if (method == "resources/read")
		{
			var uri = paramsElement.GetProperty("uri").GetString() ?? throw new InvalidOperationException("Resource uri is required.");
			return JsonSerializer.SerializeToElement(ReadResource(document, uri));
		}
		if (method == "prompts/get")
		{
			var name = paramsElement.GetProperty("name").GetString() ?? throw new InvalidOperationException("Prompt name is required.");
			// Missing arguments become an empty object, so handlers always receive a JSON object.
			var promptArguments = paramsElement.TryGetProperty("arguments", out var promptArgumentsElement) ? promptArgumentsElement : JsonSerializer.SerializeToElement(new { });
			return JsonSerializer.SerializeToElement(GetPrompt(document, name, promptArguments));
		}
		var toolName = paramsElement.GetProperty("name").GetString() ?? throw new InvalidOperationException("Tool name is required.");
		var toolArguments = paramsElement.TryGetProperty("arguments", out var args) ? args : JsonSerializer.SerializeToElement(new { });
		// Tools whose CacheName is in CacheableTools go through CachedToolCall and return its
		// result directly, skipping the wrapping below.
		if (CacheableTools.Contains(CacheName(toolName)))
			return CachedToolCall(uiApplication, document, toolName, toolArguments);
		var value = CallTool(uiApplication, document, toolName, toolArguments);
		// Image results become two content parts, the PNG as base64 and its metadata as JSON text,
		// with the metadata repeated as structuredContent.
		if (value is ImageToolResult visual)
			return JsonSerializer.SerializeToElement(new
			{
				content = new object[]
				{
					new { type = "image", data = Convert.ToBase64String(visual.Png), mimeType = "image/png" },
					new { type = "text", text = JsonSerializer.Serialize(visual.Metadata) }
				},
				structuredContent = visual.Metadata
			});
		return JsonSerializer.SerializeToElement(new { content = new[] { new { type = "text", text = JsonSerializer.Serialize(value) } }, structuredContent = value });
	}
}
