/*
 * Converts Revit parameter values to metric numbers, reads optional string arguments from JSON,
 * and declares immutable records for cached tool output, image results and view captures. The
 * value helpers look up a parameter, convert only when a value exists, and otherwise add or return
 * nothing.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using DB = Autodesk.Revit.DB;
using UI = Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : UI.IExternalEventHandler, IDisposable
{
   private static void AddCubicMetresValue(string key, DB.BuiltInParameter id, ref DimensionContext context)
   {
      var volumeParameter = FindDoubleParameter(id, ref context);
      if (volumeParameter is not null)
      {
         // TryAdd keeps the first value stored under a key, so a repeated key does not overwrite
         // it; the converted volume is rounded to six decimal places.
         context.values.TryAdd(key, Math.Round(volumeParameter.AsDouble() * CubicMetresPerCubicFoot, 6));
      }
   }

   private static double? ReadWallDouble(DB.BuiltInParameter id, ref WallContext context)
   {
      var parameter = context.wall.get_Parameter(id);
      // Returns null when the parameter is missing or has no value, so callers can tell an absent
      // value from zero.
      return parameter is { HasValue: true } ? FeetToMetres(parameter.AsDouble()) : null;
   }

   private static string? ReadStringArgument(string key, JsonElement args)
   {
      // Returns null when the key is absent or its value is JSON null; GetString throws for any
      // other non-string value.
      return args.TryGetProperty(key, out var value) ? value.GetString() : null;
   }

   private sealed record CacheEntry(
          string Key,
          string Document,
          string Tool,
          string Json,
          long Bytes,
          long ComputeMs,
          DateTime CreatedUtc);

   internal sealed record ImageToolResult(object Metadata, byte[] Png);

   private sealed record CaptureFrame(
       long ViewId,
       double[] Origin,
       double[] Right,
       double[] Up,
       double[] ViewDirection,
       int Scale,
       double MinU,
       double MinV,
       double MaxU,
       double MaxV,
       int Width,
       int Height);

   private sealed record CaptureRecord(
       string CaptureId,
       string ModelRevision,
       string CapturedAt,
       long ViewId,
       string ViewName,
       string ViewType,
       CaptureFrame Frame,
       long[] VisibleElementIds,
       string ImageSha256,
       string SceneId);

   private sealed partial record CaptureResult(
       CaptureRecord Record,
       byte[] Png,
       int Width,
       int Height);
}
