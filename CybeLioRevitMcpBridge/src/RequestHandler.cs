/*
 * Caches the answers of read-only bridge tools and renders Revit views to PNG captures.
 * CachedToolCall hashes the document, model revision, active view, selection, contract version,
 * tool name and canonical arguments into a key. On a hit it serves the stored JSON from a static
 * LRU list and index. On a miss it runs CallTool, stores the result if it is small enough, and
 * adds a "cache" block either way. Store, Remove and DropDocument keep cacheIndex, cacheOrder and
 * cacheBytes in step, and CacheGetStatus and CacheInvalidate read and clear that same state.
 * CaptureView parses the request, ReadCaptureCrop builds an optional crop box, and CaptureCore
 * exports the view inside a rolled-back transaction into a fresh per-capture folder.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CybeLio.RevitMcpBridge
{
    internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
    {
        // Bounded perception cache. A read answer is recomputed only when the model or the
        // bridge contract changes. Entry and byte limits keep the worker and the agent's
        // context bounded.
        private const int CacheEntryLimit = 512;
        /// <summary>
        /// 64L &lt;&lt; 20 is 67,108,864 bytes, the total UTF-8 size allowed across all stored
        /// bodies.
        /// </summary>
        private const long CacheByteLimit = 64L << 20;
        /// <summary>
        /// 4 &lt;&lt; 20 is 4,194,304 bytes; a larger body is still returned to the caller but is
        /// not stored, and it counts in cacheSkippedTooLarge.
        /// </summary>
        private const int CacheEntryByteLimit = 4 << 20;

        /// <summary>
        /// Names are held without the "revit_" prefix and compared ordinally, so case matters.
        /// CacheInvalidate accepts only these names and CacheGetStatus lists them.
        /// </summary>
        private static readonly HashSet<string> CacheableTools = new(StringComparer.Ordinal)
        {
            "get_current_view_elements", "get_current_view_info", "get_current_selection",
            "get_available_family_types", "get_element_parameters", "get_materials",
            "get_project_info", "list_projects", "list_families", "get_elements_in_view",
            "get_schedule_data", "get_sheets", "list_levels", "list_views", "list_rooms",
            "get_room_data", "analyze_model_statistics", "get_family_parameter_values",
            "list_loaded_families", "list_model_categories", "list_phases", "list_document_models",
            "get_model_health", "get_standards_checks", "get_code_compliance", "verify_wall_rooms",
            "get_active_design_option", "list_view_templates", "get_element_summary",
            "get_element_extent", "get_related_elements", "get_dependent_views",
            "get_workset_summary", "get_worksets", "get_view_associated_objects",
            "list_linked_models", "get_level_data", "get_selectable_items", "list_material_assets",
            "list_family_symbols_of_category", "get_selection_context", "get_warnings",
            "get_warning_details", "get_change_counter", "evaluate_warning_impact_scope",
            "diagnose_pinned_worksharing", "get_document_links_and_supplemental_exclusions",
            "getDynamoImportDependencies", "getEvaluationEnvironment",
            "describe_supported_relationships", "get_visible_output_references",
            "get_document_assessment_status", "get_object_property_references",
            "get_validation_capabilities", "validate_semantic_query_scope", "get_model_evaluation_time",
            "get_document_infrastructure_class_evidence", "get_validation_results",
            "get_source_export_job_results", "get_document_object_analysis", "get_wall_object_analysis",
            "get_mep_connector_detail", "get_locked_document_evidence", "get_noninvasive_evidence_sources",
            "get_runfile_integrity_evidence", "materialize_evidence_metric_values", "get_evidence_registry",
            "register_evidence_findings", "get_global_object_link_roles", "get_comparative_object_evidence",
            "bind_comparative_evidence_to_object_paths",
        };
        /// <summary>The CacheableTools name of a tool: its name without the "revit_" prefix every tool has.</summary>
        private static string CacheName(string tool) => tool.StartsWith("revit_", StringComparison.Ordinal) ? tool["revit_".Length..] : tool;
        /// <summary>
        /// Maps each hashed key to its node in cacheOrder, so a hit can be unlinked and moved to
        /// the front without a search.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<CacheEntry>> cacheIndex = new(StringComparer.Ordinal);
        /// <summary>
        /// The front holds the most recently used entry and the back is evicted first; every node
        /// here must also be in cacheIndex.
        /// </summary>
        private static readonly LinkedList<CacheEntry> cacheOrder = new();
        /// <summary>
        /// Holds the last revision seen for each document key. It compares case-insensitively, like
        /// the document matching in DropDocument and CacheInvalidate.
        /// </summary>
        private static readonly Dictionary<string, string> cacheRevisionByDocument = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Running totals that CacheGetStatus reports; cacheBytes must equal the sum of Bytes over
        /// cacheOrder.
        /// </summary>
        private static long cacheBytes, cacheHits, cacheMisses, cacheEvictions, cacheSkippedTooLarge;

        /// <summary>
        /// Returns an MCP tool result whose structured payload is the tool's JSON object plus a
        /// "cache" property describing hit or miss.
        /// </summary>
        private static JsonElement CachedToolCall(UIApplication uiApplication, Document document, string name, JsonElement args)
        {
            // When a document's revision changes, all of its entries are dropped at once rather
            // than left to age out. The new revision is then recorded, so the first call for a
            // document drops nothing.
            string doc = DocumentKey(document);
            string revision = ModelRevisionId(document);
            if (cacheRevisionByDocument.TryGetValue(doc, out string recorded) && recorded != revision) DropDocument(doc);
            cacheRevisionByDocument[doc] = revision;
            // The key hashes document, revision, active view and selection (which change without a
            // revision change), contract version, tool and canonical arguments. Changing any of
            // them, including a BridgeContractVersion bump, sends later calls to new entries while
            // old ones age out through LRU eviction.
            string uiState = document.ActiveView?.Id.Value + "|" + string.Join(",", uiApplication.ActiveUIDocument?.Selection.GetElementIds().Select(id => id.Value) ?? []);
            // The arguments are reparsed and canonicalised so that key order does not matter, and
            // the string is hashed to a fixed-length hex key. For example, active view 312 with
            // selection 5 and 9 adds "312|5,9", and with no active UI document it adds "312|".
            string key = Sha256Hex(doc + "|" + revision + "|" + uiState + "|" + BridgeContractVersion + "|" + name + "|" + Canonical(JsonNode.Parse(args.GetRawText())));
            if (cacheIndex.TryGetValue(key, out var hit))
            {
                // A hit is moved to the front so it becomes the last candidate for eviction.
                cacheHits++;
                cacheOrder.Remove(hit);
                cacheOrder.AddFirst(hit);
                // The stored text is parsed afresh on each hit, so adding the "cache" property
                // never alters the stored body.
                JsonNode payload = JsonNode.Parse(hit.Value.Json);
                // entry_age_ms is measured from CreatedUtc. key_prefix is the first 16 hex
                // characters of the key. A payload that is not a JSON object gets no cache block.
                if (payload is JsonObject o) o["cache"] = JsonSerializer.SerializeToNode(new { hit = true, entry_age_ms = (long)(DateTime.UtcNow - hit.Value.CreatedUtc).TotalMilliseconds, compute_ms = hit.Value.ComputeMs, key_prefix = key[..16] });
                // The text part and structuredContent carry the same payload.
                return JsonSerializer.SerializeToElement(new { content = new object[] { new { type = "text", text = payload.ToJsonString() } }, structuredContent = payload });
            }
            cacheMisses++;
            // TickCount64 is monotonic, so compute_ms is not affected by clock changes.
            long t0 = Environment.TickCount64;
            // If CallTool throws, the miss is already counted and nothing is stored.
            object result = CallTool(uiApplication, document, name, args);
            long computeMs = Environment.TickCount64 - t0;
            // The body is serialised before the "cache" property is added to the parsed copy, so
            // stored entries never contain hit metadata from a previous call.
            string body = JsonSerializer.Serialize(result);
            JsonNode response = JsonNode.Parse(body);
            int bytes = Encoding.UTF8.GetByteCount(body);
            // A body of exactly 4,194,304 bytes is still stored.
            bool stored = bytes <= CacheEntryByteLimit;
            if (stored) Store(new CacheEntry(key, doc, CacheName(name), body, bytes, computeMs, DateTime.UtcNow));
            else cacheSkippedTooLarge++;
            // stored tells the caller whether a repeat call can be answered from the cache.
            if (response is JsonObject responseObject) responseObject["cache"] = JsonSerializer.SerializeToNode(new { hit = false, entry_age_ms = 0L, compute_ms = computeMs, key_prefix = key[..16], stored });
            return JsonSerializer.SerializeToElement(new { content = new object[] { new { type = "text", text = response.ToJsonString() } }, structuredContent = response });
        }

        /// <summary>
        /// Adds at the front and then evicts from the back. Because one entry is at most 4 MiB and
        /// the total limit is 64 MiB, the new entry itself is never the one evicted. Adding a 513th
        /// entry evicts exactly one.
        /// </summary>
        private static void Store(CacheEntry entry)
        {
            var node = cacheOrder.AddFirst(entry);
            cacheIndex[entry.Key] = node;
            cacheBytes += entry.Bytes;
            // Evict the least recently used entry until both bounds hold.
            while (cacheIndex.Count > CacheEntryLimit || cacheBytes > CacheByteLimit)
            {
                // Last is non-null here, because either bound can only be exceeded while entries
                // remain.
                Remove(cacheOrder.Last!);
                cacheEvictions++;
            }
        }

        /// <summary>
        /// The list, the index and the byte total must change together, or eviction and the
        /// reported sizes drift apart.
        /// </summary>
        private static void Remove(LinkedListNode<CacheEntry> node)
        {
            cacheOrder.Remove(node);
            cacheIndex.Remove(node.Value.Key);
            cacheBytes -= node.Value.Bytes;
        }

        /// <summary>
        /// The nodes are materialised into an array before any removal, since unlinking nodes while
        /// enumerating cacheOrder would break the enumeration. Returns how many entries were
        /// dropped.
        /// </summary>
        private static int DropDocument(string documentKey)
        {
            var doomed = cacheOrder.Where(entry => string.Equals(entry.Document, documentKey, StringComparison.OrdinalIgnoreCase))
                                   .Select(entry => cacheIndex[entry.Key]).ToArray();
            foreach (var node in doomed) Remove(node);
            return doomed.Length;
        }

        // RFC 8785-style canonical form for object key order: requests that differ only in
        // key order share an entry. Array order is semantic and preserved.
        private static string Canonical(JsonNode node) => node switch
        {
            JsonObject o => "{" + string.Join(",", o.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => JsonSerializer.Serialize(pair.Key) + ":" + Canonical(pair.Value))) + "}",
            JsonArray a => "[" + string.Join(",", a.Select(Canonical)) + "]",
            _ => node is null ? "null" : node.ToJsonString()
        };

        /// <summary>
        /// hit_ratio is 0 when no calls were made, which avoids dividing by zero. Three hits and
        /// one miss give 0.75. by_tool groups the entries currently held, not past ones.
        /// </summary>
        private static object CacheGetStatus(Document document) => new
        {
            bridge_contract_version = BridgeContractVersion,
            model_revision = ModelRevision(document),
            entries = cacheIndex.Count,
            bytes = cacheBytes,
            limits = new { entries = CacheEntryLimit, bytes = CacheByteLimit, entry_bytes = CacheEntryByteLimit },
            hits = cacheHits,
            misses = cacheMisses,
            hit_ratio = cacheHits + cacheMisses == 0 ? 0 : Math.Round(1.0 * cacheHits / (cacheHits + cacheMisses), 4),
            evictions = cacheEvictions,
            skipped_too_large = cacheSkippedTooLarge,
            by_tool = cacheOrder.GroupBy(entry => entry.Tool).OrderBy(group => group.Key, StringComparer.Ordinal).Select(group => new { tool = group.Key, entries = group.Count(), bytes = group.Sum(entry => entry.Bytes) }).ToArray(),
            cacheable_tools = CacheableTools.OrderBy(name => name, StringComparer.Ordinal).ToArray(),
            key = "document, model revision, contract version (units m, project internal coordinates, extractor), tool, canonical arguments",
            invalidation = "captures (temporary view state is outside the model revision; each capture is stored under its captureId)"
        };

        /// <summary>
        /// scope defaults to "document" when it is absent or not a string. tool may be given with
        /// or without the prefix: "revit_get_sheets" becomes "get_sheets".
        /// </summary>
        private static object CacheInvalidate(Document document, JsonElement args)
        {
            string scope = args.TryGetProperty("scope", out var scopeElement)
                && scopeElement.ValueKind == JsonValueKind.String ? scopeElement.GetString()! : "document";
            string? tool = args.TryGetProperty("tool", out var toolElement) && toolElement.ValueKind == JsonValueKind.String
                ? toolElement.GetString() : null;
            tool = tool is null ? null : CacheName(tool);
            if (tool is not null && !CacheableTools.Contains(tool))
                throw new InvalidOperationException("tool must be one of: "
                    + string.Join(", ", CacheableTools.OrderBy(name => name, StringComparer.Ordinal)) + ".");
            string documentKey = DocumentKey(document);
            // An unknown scope throws before anything is removed.
            CacheEntry[] candidates = scope switch
            {
                "all" => cacheOrder.ToArray(),
                "document" => cacheOrder.Where(entry => string.Equals(entry.Document, documentKey, StringComparison.OrdinalIgnoreCase)).ToArray(),
                _ => throw new InvalidOperationException("scope must be \"document\" (the active document) or \"all\".")
            };
            // Nodes are collected first, then removed, for the same enumeration reason as in
            // DropDocument. With no tool, every candidate in scope is cleared.
            var doomed = candidates.Where(entry => tool is null || entry.Tool == tool).Select(entry => cacheIndex[entry.Key]).ToArray();
            foreach (var node in doomed) Remove(node);
            return new { cleared = doomed.Length, scope, tool, entries = cacheIndex.Count,
                note = "Only the bridge's perception cache was cleared; the model is unchanged." };
        }

        // Capture store. Captures are ordinary PNG files on disk under LocalAppData, not
        // protocol data; the inline MCP image part stays small.
        private const int DefaultCapturePixels = 2048;
        /// <summary>
        /// 450,000 bytes becomes about 600,000 characters after base64's 4/3 growth.
        /// </summary>
        private const int InlineImageBudgetBytes = 450_000;   // PNG stays well under ~1 MB base64
        private const int OverlayLabelLimit = 300;
        private static readonly TimeSpan CaptureRetention = TimeSpan.FromDays(7);
        /// <summary>
        /// Matches the ids CaptureCore makes: "cap-" followed by 16 lowercase hex digits from 8
        /// random bytes.
        /// </summary>
        private static readonly Regex CaptureIdPattern = new(@"^cap-[0-9a-f]{16}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// ThreadStatic gives each thread its own list; CaptureCore sets it to null after each
        /// export.
        /// </summary>
        [ThreadStatic]
        private static List<string> capturedFailures;
        [ThreadStatic]
        private static bool suppressWarningDialogs;
        private const string UnitsNote = " Lengths, coordinates and elevations are Revit internal units: feet (1 m = 3.28084 ft); angles are degrees.";
        private static bool DynamoResolverRegistered;
        /// <summary>
        /// Allows 1 to 60 characters drawn from letters, digits, space, underscore, dot and hyphen.
        /// </summary>
        private static readonly Regex FamilyNamePattern = new(@"^[A-Za-z0-9 _.\-]{1,60}$", RegexOptions.CultureInvariant);
        private static readonly object DynamoResolverLock = new();
        private static readonly HashSet<string> DynamoProbeDirectories = new(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] ReadTools;
        private const int SemanticParameterLimit = 100;
        /// <summary>
        /// 0.3048 squared, the exact square metres in one square foot.
        /// </summary>
        private const double SquareMetresPerSquareFoot = 0.09290304;
        /// <summary>
        /// 0.3048 cubed, the cubic metres in one cubic foot.
        /// </summary>
        private const double CubicMetresPerCubicFoot = 0.028316846592000004;
        private const int PlanOperationLimit = 50;
        private const int PlanTargetLimit = 500;
        private const int BulkThreshold = 20;
        private static readonly TimeSpan PlanLifetime = TimeSpan.FromHours(24);
        /// <summary>
        /// Allows 8 to 100 characters drawn from letters, digits, dot, underscore, colon and
        /// hyphen.
        /// </summary>
        private static readonly Regex IdempotencyKeyPattern = new(@"^[A-Za-z0-9._:\-]{8,100}$", RegexOptions.CultureInvariant);
        private static readonly string[] PlanOps = ["create_wall", "create_floor", "create_room", "create_level", "create_schedule", "place_instance", "move", "rotate", "set_parameters", "change_type", "pin", "unpin", "delete"];
        private static readonly Dictionary<string, PlanRecord> plans = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, AppliedRecord> appliedTransactions = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, AppliedRecord> appliedByIdempotencyKey = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, CheckpointRecord> checkpoints = new(StringComparer.Ordinal);
        /// <summary>
        /// Also the upper bound on cropToElementIds in ReadCaptureCrop.
        /// </summary>
        private const int SceneElementLimit = 500;
        private const int RoomScanLimit = 2000;
        private static readonly BuiltInCategory[] DefaultSceneCategories =
        [
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Rooms,
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_RoomSeparationLines, BuiltInCategory.OST_IOSModelGroups
        ];
        internal const string BridgeContractVersion = "2026.10.0";
        /// <summary>
        /// Exact by definition; ReadCaptureCrop uses it to turn the margin in metres into feet.
        /// </summary>
        private const double MetresPerFoot = 0.3048;
        private static readonly ConcurrentDictionary<string, long> changeCounters = new(StringComparer.OrdinalIgnoreCase);
        [ThreadStatic]
        private static ChangeCapture armedChangeCapture;
        private static readonly ConcurrentDictionary<string, (int saves, string guid)> versionAtSave = new(StringComparer.OrdinalIgnoreCase);

        static string CaptureRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeLio", "revit-captures");

        /// <summary>
        /// pixelSize is clamped to 256–4096, so 8000 becomes 4096 and 100 becomes 256. An absent or
        /// non-integer value gives 2048.
        /// </summary>
        private static object CaptureView(Document document, JsonElement args)
        {
            View view = ResolveCaptureView(document, args);
            int px = args.TryGetProperty("pixelSize", out var pixelElement) && pixelElement.ValueKind == JsonValueKind.Number && pixelElement.TryGetInt32(out int requestedPixels)
                ? Math.Clamp(requestedPixels, 256, 4096) : DefaultCapturePixels;
            SceneScope? scope = args.TryGetProperty("scope", out var scopeElement) && scopeElement.ValueKind == JsonValueKind.Object
                ? ResolveSceneScope(document, scopeElement) : null;
            string? sceneId = scope is null ? null : SceneId(document, scope.Key);
            // SortedSet with ordinal order returns the warnings deduplicated and in a stable
            // order.
            var warnings = new SortedSet<string>(StringComparer.Ordinal);
            // Old captures are pruned before the new folder is created.
            PruneCaptures(warnings);
            CaptureCrop? crop = ReadCaptureCrop(document, view, args, scope, warnings);
            var (record, png, width, height) = CaptureCore(document, view, px, crop, sceneId, warnings);
            var frame = record.Frame!;
            var visible = record.VisibleElementIds!;
            (byte[] inline, int inlineWidth, int inlineHeight) = InlinePng(png, width, height);
            var hidden = HiddenInView(document, view);
            // Only the first 2000 visible ids are listed. The hash covers the full sorted list, so
            // callers can still compare complete visible sets.
            return new ImageToolResult(new
            {
                bridge_contract_version = BridgeContractVersion, unit = "m",
                capture_id = record.CaptureId, scene_id = sceneId,
                model_revision = ModelRevision(document), captured_at_utc = record.CapturedAt,
                view = ViewMetadata(document, view),
                crop = crop is null ? null : new
                {
                    elements = crop.ElementCount, margin_metres = FeetToMetres(crop.MarginFeet),
                    bbox_min_metres = PointToMetres(crop.Min), bbox_max_metres = PointToMetres(crop.Max), note = "applied for this capture only and rolled back; the view is unchanged"
                },
                image = new
                {
                    width = width, height = height,
                    sha256 = record.ImageSha256, bytes = png.Length,
                    inline_width = inlineWidth, inline_fit_passes = inlineHeight
                },
                frame_known = frame is not null,
                visible_element_count = visible.Length,
                visible_element_ids = visible.Take(2000).ToArray(),
                visible_ids_truncated = visible.Length > 2000,
                visible_ids_sha256 = Sha256Hex(string.Join(",", visible)),
                hidden_elements_in_view = hidden.Elements,
                hidden_categories_in_view = hidden.Categories,
                active_view_filters = hidden.Filters,
                warnings = warnings.ToArray()
            }, inline);
        }

        /// <summary>
        /// Each capture gets a new random id and its own folder, so the PNG search below sees only
        /// this export.
        /// </summary>
        private static CaptureResult CaptureCore(Document document, View view, int pixels, CaptureCrop? crop, string? sceneId, ISet<string> warnings)
        {
            string id = "cap-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            string directory = Path.Combine(CaptureRoot, id);
            Directory.CreateDirectory(directory);
            // FitToPage with horizontal fit makes PixelSize set the image width.
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews, FilePath = Path.Combine(directory, "view"),
                HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
                ZoomType = ZoomFitType.FitToPage, FitDirection = FitDirectionType.Horizontal,
                PixelSize = pixels, ImageResolution = ImageResolution.DPI_150
            };
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            string exportedPath;
            byte[] png;
            int width, height;
            CaptureFrame? frame;
            // The transaction exists only when a crop is requested; a using over null does
            // nothing.
            using (var scratch = crop is null ? null : new Transaction(document, "AI Forum MCP: temporary capture crop"))
            {
                if (scratch is not null)
                {
                    // Failure capture is armed before the crop is applied, so warnings raised by
                    // the crop are caught too.
                    StartCapturingFailures(scratch);
                    ApplyTemporaryCrop(document, view, crop);
                }
                try
                {
                    document.ExportImage(options);
                    // Revit chooses the exported file name itself, so the single PNG is found by
                    // search and renamed to image.png. Zero or several files throw.
                    string[] produced = Directory.GetFiles(directory, "*.png");
                    if (produced.Length != 1) throw new InvalidOperationException($"Revit exported {produced.Length} images for one view; expected exactly one.");
                    exportedPath = Path.Combine(directory, "image.png");
                    File.Move(produced[0], exportedPath);
                    png = File.ReadAllBytes(exportedPath);
                    (width, height) = ImageSize(png);
                    frame = CaptureFrameOf(view, width, height, warnings);
                }
                finally
                {
                    // The rollback sits in finally, so the view's crop is restored even when the
                    // export throws. The status check skips a transaction that is no longer
                    // started.
                    if (scratch is not null && scratch.GetStatus() == TransactionStatus.Started) scratch.RollBack();
                    // Clears this thread's failure list so the next export starts empty.
                    capturedFailures = null;
                }
            }
            // Sorted ascending so the joined list and its hash are the same for the same set of
            // elements.
            long[] visibleIds = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElementIds()
                .Select(id => id.Value).OrderBy(id => id).ToArray();
            // The round-trip "o" format gives an ISO 8601 UTC timestamp that does not depend on
            // culture.
            string capturedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var record = new CaptureRecord(id, ModelRevisionId(document), capturedAt,
                view.Id.Value, view.Name, view.ViewType.ToString(), frame, visibleIds, Sha256Hex(png), sceneId);
            // capture.json sits next to image.png and records the revision, view, frame, visible
            // ids and image hash.
            File.WriteAllText(Path.Combine(directory, "capture.json"), JsonSerializer.Serialize(record));
            // Linked models visible in the view are not traversed; each one is reported as a warning.
            foreach (var linkedHost in new FilteredElementCollector(document, view.Id).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()) warnings.Add("linked_model_visible_not_traversed:" + linkedHost.Name);
            return new CaptureResult(record, png, width, height);
        }

        /// <summary>
        /// cropToElementIds takes precedence over cropToScope, and an explicit null counts as
        /// absent. Returns null when no crop applies, and the capture then goes ahead uncropped.
        /// </summary>
        private static CaptureCrop? ReadCaptureCrop(Document document, View view, JsonElement args, SceneScope? scope, ISet<string> warnings)
        {
            Element[]? targets = null;
            if (args.TryGetProperty("cropToElementIds", out var idsElement) && idsElement.ValueKind != JsonValueKind.Null)
            {
                // The list must hold 1 to 500 ids.
                if (idsElement.ValueKind != JsonValueKind.Array || idsElement.GetArrayLength() is < 1 or > SceneElementLimit)
                    throw new InvalidOperationException($"cropToElementIds must contain 1 to {SceneElementLimit} element ids.");
                targets = idsElement.EnumerateArray().Select(item =>
                {
                    // Each id must be a positive 64-bit integer naming an existing element; the
                    // first bad id throws.
                    if (!item.TryGetInt64(out long id) || id <= 0) throw new InvalidOperationException("cropToElementIds must be positive integers.");
                    return document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException($"Element {id} was not found.");
                }).ToArray();
            }
            else if (args.TryGetProperty("cropToScope", out var byScope) && byScope.ValueKind == JsonValueKind.True)
            {
                // cropToScope true without a scope object is an error.
                targets = scope?.Elements ?? throw new InvalidOperationException("cropToScope needs scope.");
            }
            if (targets is null) return null;
            // An absent margin defaults to 1 metre.
            double marginMetres = args.TryGetProperty("cropMargin", out var marginElement) && marginElement.TryGetDouble(out double requestedMargin) ? requestedMargin : 1d;
            // NaN, infinity, negative values and values above 50 are rejected.
            if (!double.IsFinite(marginMetres) || marginMetres < 0 || marginMetres > 50) throw new InvalidOperationException("cropMargin must be 0 to 50 metres.");
            // Workshared models and views other than plan or section skip the crop with a warning
            // instead of failing the capture.
            if (document.IsWorkshared) { warnings.Add("crop_skipped:workshared_model_read_only"); return null; }
            if (view is not (ViewPlan or ViewSection)) { warnings.Add($"crop_skipped:{view.ViewType}_not_supported"); return null; }
            // A null view gives model-space boxes; elements without a box are left out.
            BoundingBoxXYZ[] boxes = targets.Select(e => e.get_BoundingBox(null)).Where(box => box is not null).Cast<BoundingBoxXYZ>().ToArray();
            if (boxes.Length == 0) { warnings.Add("crop_skipped:elements_have_no_extent"); return null; }
            // The union box spans every element. Boxes (0,0,0)–(2,3,1) and (5,-1,0)–(6,1,4) give
            // (0,-1,0)–(6,3,4).
            var min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
            var max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
            // A 1 m margin becomes 1 / 0.3048 ≈ 3.2808 ft. ElementCount counts only the elements
            // that had a box.
            return new CaptureCrop(min, max, marginMetres / MetresPerFoot, boxes.Length);
        }
    }
}
