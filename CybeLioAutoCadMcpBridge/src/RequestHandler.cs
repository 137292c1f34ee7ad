/*
 * Serves a tool-call protocol over the active AutoCAD drawing: Handle takes a JSON request with a
 * tool name and arguments, validates it through CoreValidation, runs the matching handler and
 * wraps the outcome or the exception message in a serialized BridgeResponse. Every handler reads
 * the active document and database fresh through the Document and Database properties, so a
 * request always acts on whichever drawing is active at that moment. Writers run inside a document
 * lock and one transaction that is committed on success and aborted on any exception, via Write or
 * Edit or an inline copy of that pattern. Save-as and audit are driven by queued AutoCAD commands
 * and resolve a task from command events instead of returning directly. Batches replay Handle once
 * per operation and report each result.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using AutoCadMcp.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace CybeLio.AutoCadMcpBridge;

internal sealed partial class RequestHandler
{
    // Maps each protocol tool name to its handler.
    private static readonly IReadOnlyDictionary<string, Func<RequestHandler, JsonElement, object>> Tools =
        new Dictionary<string, Func<RequestHandler, JsonElement, object>>(StringComparer.Ordinal)
        {
            ["autocad_get_session"] = (h, a) => h.GetSession(a),
            ["autocad_get_document"] = (h, a) => h.GetDocument(a),
            ["autocad_list_layers"] = (h, a) => h.ListLayers(a),
            ["autocad_list_layouts"] = (h, a) => h.ListLayouts(a),
            ["autocad_list_blocks"] = (h, a) => h.ListBlocks(a),
            ["autocad_query_entities"] = (h, a) => h.QueryEntities(a),
            ["autocad_get_entity"] = (h, a) => h.GetEntity(a),
            ["autocad_create_line"] = (h, a) => h.CreateLine(a),
            ["autocad_create_polyline"] = (h, a) => h.CreatePolyline(a),
            ["autocad_create_circle"] = (h, a) => h.CreateCircle(a),
            ["autocad_create_arc"] = (h, a) => h.CreateArc(a),
            ["autocad_create_text"] = (h, a) => h.CreateText(a),
            ["autocad_create_mtext"] = (h, a) => h.CreateMText(a),
            ["autocad_create_linear_dimension"] = (h, a) => h.CreateLinearDimension(a),
            ["autocad_set_dimension_style"] = (h, a) => h.SetDimensionStyle(a),
            ["autocad_create_layer"] = (h, a) => h.CreateLayer(a),
            ["autocad_move"] = (h, a) => h.Move(a),
            ["autocad_copy"] = (h, a) => h.Copy(a),
            ["autocad_rotate"] = (h, a) => h.Rotate(a),
            ["autocad_scale"] = (h, a) => h.Scale(a),
            ["autocad_mirror"] = (h, a) => h.Mirror(a),
            ["autocad_offset"] = (h, a) => h.Offset(a),
            ["autocad_erase"] = (h, a) => h.Erase(a),
            ["autocad_set_properties"] = (h, a) => h.SetProperties(a),
            ["autocad_create_block_definition"] = (h, a) => h.CreateBlockDefinition(a),
            ["autocad_insert_block"] = (h, a) => h.InsertBlock(a),
            ["autocad_list_block_attributes"] = (h, a) => h.ListBlockAttributes(a),
            ["autocad_set_block_attributes"] = (h, a) => h.SetBlockAttributes(a),
            ["autocad_set_layer_state"] = (h, a) => h.SetLayerState(a),
            ["autocad_zoom_extents"] = (h, a) => h.ZoomExtents(a),
            ["autocad_create_layout"] = (h, a) => h.CreateLayout(a),
            ["autocad_set_current_layout"] = (h, a) => h.SetCurrentLayout(a),
            ["autocad_create_viewport"] = (h, a) => h.CreateViewport(a),
            ["autocad_plot_to_pdf"] = (h, a) => h.PlotToPdf(a),
            ["autocad_export_dwg_copy"] = (h, a) => h.ExportDwgCopy(a),
            ["autocad_purge"] = (h, a) => h.Purge(a),
            ["autocad_attach_xref"] = (h, a) => h.AttachXref(a),
            ["autocad_list_xrefs"] = (h, a) => h.ListXrefs(a),
            ["autocad_detach_xref"] = (h, a) => h.DetachXref(a),
            ["autocad_extract_data"] = (h, a) => h.ExtractData(a),
        };

    // Read tools run under a document lock taken in Handle; write tools take
    // their own lock.
    private static readonly HashSet<string> ReadTools = new(StringComparer.Ordinal)
    {
        "autocad_get_session", "autocad_get_document",
        "autocad_list_layers", "autocad_list_layouts",
        "autocad_list_blocks", "autocad_query_entities",
        "autocad_get_entity", "autocad_list_xrefs",
    };

    /// <summary>
    /// Dispatches one request. Batches are checked first so that "autocad_batch" needs no handler
    /// entry. Unknown tools are rejected before validation runs. Any exception from a handler
    /// becomes an "autocad_error" response carrying only its message, so callers never see a thrown
    /// exception from this method.
    /// </summary>
    public JsonElement Handle(JsonElement request)
    {
        // A missing or non-string "tool" leaves tool null, which falls through to the unknown_tool
        // response below.
        var tool = request.TryGetProperty("tool", out var name) ? name.GetString() : null;
        // Missing arguments become an empty JSON object, so validation and the handlers always see
        // an object rather than an undefined element.
        var args = request.TryGetProperty("arguments", out var a) ? a : JsonDocument.Parse("{}").RootElement;

        if (tool == "autocad_batch")
        {
            var batchValidation = CoreValidation.Validate(tool, args);
            if (!batchValidation.IsValid) return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, batchValidation.Error));
            return RunBatch(args);
        }
        if (tool is null || !Tools.TryGetValue(tool, out var handler))
            return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, new BridgeError("unknown_tool", "Tool is not registered.")));
        var validation = CoreValidation.Validate(tool, args);
        if (!validation.IsValid) return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, validation.Error));
        try
        {
            // A using statement over null is allowed, so write tools run here with no outer lock
            // and rely on the lock their own helper takes; read tools that also lock internally
            // nest a second lock inside this one.
            using (ReadTools.Contains(tool) ? Document.LockDocument() : null)
                return JsonSerializer.SerializeToElement(new BridgeResponse(true, handler(this, args), null));
        }
        catch (Exception ex)
        {
            return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, new BridgeError("autocad_error", ex.Message)));
        }
    }

    /// <summary>
    /// Runs each operation through Handle in array order and gathers a per-operation record of
    /// index, tool, success flag and either the result or the error body. Example: five operations
    /// with the third failing and stopOnError left out gives executed 3, failed 1, stopped true and
    /// the error "1 of 3 operations failed; see results."; with stopOnError false all five run and
    /// stopped is false.
    /// </summary>
    private JsonElement RunBatch(JsonElement args)
    {
        // stopOnError is true unless the argument is present and literally false; a string or
        // number value still stops on error.
        var stopOnError = !args.TryGetProperty("stopOnError", out var stopOnErrorArgument) || stopOnErrorArgument.ValueKind != JsonValueKind.False;
        var operations = args.GetProperty("operations");
        var results = new List<object>();
        var failed = 0;
        var opIndex = 0;
        foreach (var op in operations.EnumerateArray())
        {
            // Each operation object carries its own "tool" and "arguments" and is validated
            // separately by Handle; operations that already succeeded stay committed when a later
            // one fails.
            var result = Handle(op);
            // Reads the serialized BridgeResponse back by its property names Success, Result and
            // Error, so those names must match how BridgeResponse serializes.
            var ok = result.TryGetProperty("Success", out var s) && s.ValueKind == JsonValueKind.True;
            results.Add(new
            {
                index = opIndex++,
                tool = op.GetProperty("tool").GetString(),
                success = ok,
                body = ok ? result.GetProperty("Result") : result.GetProperty("Error"),
            });
            if (!ok)
            {
                failed++;
                if (stopOnError) break;
            }
        }
        // stopped is derived by comparing executed against the array length, so it is true only
        // when a failure ended the loop early.
        var data = new
        {
            total = operations.GetArrayLength(),
            executed = results.Count,
            failed,
            stopped = results.Count < operations.GetArrayLength(),
            results,
        };
        // Success = all executed OK; batch is not transactional.
        return failed == 0
            ? JsonSerializer.SerializeToElement(new BridgeResponse(true, data, null))
            : JsonSerializer.SerializeToElement(new BridgeResponse(false, data, new BridgeError("batch_failed", $"{failed} of {results.Count} operations failed; see results.")));
    }

    /// <summary>
    /// Async counterpart of Handle for save-as, kept apart because the save finishes only when
    /// AutoCAD raises a command event after this call has returned.
    /// </summary>
    public async Task<JsonElement> HandleSaveAsAsync(JsonElement request)
    {
        // Unlike Handle, missing arguments become a default JsonElement whose ValueKind is
        // Undefined, and that is what validation receives.
        var args = request.TryGetProperty("arguments", out var a) ? a : default;
        var validation = CoreValidation.Validate("autocad_save_as", args);
        if (!validation.IsValid) return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, validation.Error));
        try
        {
            var result = await SaveAsAsync(args);
            return JsonSerializer.SerializeToElement(new BridgeResponse(true, result, null));
        }
        catch (Exception ex)
        {
            return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, new BridgeError("autocad_error", ex.Message)));
        }
    }

    /// <summary>
    /// Re-read on every access, so it throws as soon as no drawing is active, and two reads can
    /// return different documents if the active one changes in between.
    /// </summary>
    private static Document Document =>
        AcadApplication.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("No active AutoCAD document.");
    private static Database Database => Document.Database;
    /// <summary>
    /// Accepts a JSON array of two or three numbers; a two-element array gets Z = 0, so [3, 4]
    /// becomes (3, 4, 0).
    /// </summary>
    private static Point3d Point(JsonElement value) =>
        new(value[0].GetDouble(), value[1].GetDouble(), value.GetArrayLength() > 2 ? value[2].GetDouble() : 0);
    /// <summary>
    /// Layer name used by the create tools, falling back to "0" when the argument is absent.
    /// </summary>
    private static string Layer(JsonElement args) => args.TryGetProperty("layer", out var layer) ? layer.GetString()! : "0";
    /// <summary>
    /// Both objectId and handle hold the same hexadecimal handle text; handle-based tools parse
    /// that text back with Id.
    /// </summary>
    private static object Created(ObjectId id) => new { objectId = id.Handle.ToString(), handle = id.Handle.ToString() };
    private static object Failed(string tool, Exception ex) =>
        new { success = false, tool, error = new { code = "transaction_aborted", message = ex.Message } };

    /// <summary>
    /// Shared path for create tools: locks the document, checks the layer, opens model space for
    /// write and commits the ObjectId that the operation returns. The layer check runs before the
    /// transaction and outside the try, so a missing-layer error reaches Handle without the
    /// "Transaction aborted:" prefix.
    /// </summary>
    private object Write(Func<Transaction, BlockTableRecord, ObjectId> operation, string? layer = null)
    {
        using var lockDoc = Document.LockDocument();
        if (layer is not null) RequireLayer(layer);
        using var tr = Database.TransactionManager.StartTransaction();
        try
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForWrite);
            var id = operation(tr, space);
            tr.Commit();
            return Created(id);
        }
        catch (Exception ex)
        {
            // Any failure inside the operation, including a JSON property that is absent, rolls
            // back every object it added before the exception is wrapped.
            tr.Abort();
            throw new InvalidOperationException("Transaction aborted: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The entity is appended to the block record before the transaction is told about it; the
    /// transaction can only take ownership of an object that is already in the database.
    /// </summary>
    private ObjectId AppendCreatedEntity(
        Transaction transaction, BlockTableRecord space, Entity entity)
    {
        var id = space.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
        return id;
    }

    /// <summary>
    /// SetDatabaseDefaults assigns the database's current layer, so the requested layer has to be
    /// set after it or it would be overwritten.
    /// </summary>
    private T NewEntity<T>(T entity, string layer) where T : Entity
    {
        entity.SetDatabaseDefaults(Database);
        entity.Layer = layer;
        return entity;
    }

    // Every write checks that its target layer exists before drawing on it.
    private void RequireLayer(string name)
    {
        using var tr = Database.TransactionManager.StartTransaction();
        var table = (LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new InvalidOperationException($"layer '{name}' does not exist; create it with autocad_create_layer");
        tr.Commit();
    }

    /// <summary>
    /// Layer(a) is evaluated twice: once for the entity itself and once so Write can check the
    /// layer exists before anything is drawn.
    /// </summary>
    private object CreateLine(JsonElement a) => Write(
        (tr, space) => AppendCreatedEntity(tr, space,
            NewEntity(new Line(Point(a.GetProperty("start")), Point(a.GetProperty("end"))), Layer(a))),
        Layer(a));

    /// <summary>
    /// Builds an open lightweight polyline from 2D vertices; any Z values in the input are ignored.
    /// </summary>
    private object CreatePolyline(JsonElement a) => Write(
        (tr, space) =>
        {
            var pl = NewEntity(new Polyline(), Layer(a));
            var verts = a.GetProperty("vertices");
            for (var i = 0; i < verts.GetArrayLength(); i++)
            {
                var v = verts[i];
                // bulges, when given, is read by the same index as vertices; each bulge shapes the
                // segment that starts at vertex i, 0 means straight and 1 gives a half circle.
                // Segment start and end widths are always 0.
                var bulge = a.TryGetProperty("bulges", out var bs) ? bs[i].GetDouble() : 0;
                pl.AddVertexAt(i, new Point2d(v[0].GetDouble(), v[1].GetDouble()), bulge, 0, 0);
            }
            return AppendCreatedEntity(tr, space, pl);
        },
        Layer(a));

    /// <summary>
    /// The circle always lies in a plane normal to the world Z axis through the given center.
    /// </summary>
    private object CreateCircle(JsonElement a) => Write(
        (tr, space) => AppendCreatedEntity(tr, space,
            NewEntity(new Circle(Point(a.GetProperty("center")), Vector3d.ZAxis, a.GetProperty("radius").GetDouble()), Layer(a))),
        Layer(a));

    /// <summary>
    /// Angles go straight to the Arc constructor, which takes radians and draws counterclockwise
    /// from startAngle to endAngle.
    /// </summary>
    private object CreateArc(JsonElement a) => Write(
        (tr, space) => AppendCreatedEntity(tr, space,
            NewEntity(new Arc(Point(a.GetProperty("center")), a.GetProperty("radius").GetDouble(),
                a.GetProperty("startAngle").GetDouble(), a.GetProperty("endAngle").GetDouble()), Layer(a))),
        Layer(a));

    /// <summary>
    /// Single-line text with its insertion point at position; height defaults to 1 drawing unit.
    /// </summary>
    private object CreateText(JsonElement a) => Write(
        (tr, space) =>
        {
            var text = NewEntity(new DBText
            {
                Position = Point(a.GetProperty("position")),
                Height = a.TryGetProperty("height", out var h) ? h.GetDouble() : 1,
                TextString = a.GetProperty("text").GetString()!,
            }, Layer(a));
            return AppendCreatedEntity(tr, space, text);
        },
        Layer(a));

    /// <summary>
    /// Multiline text placed by its Location; the text goes into Contents as given, so any MText
    /// formatting codes in it take effect.
    /// </summary>
    private object CreateMText(JsonElement a) => Write(
        (tr, space) =>
        {
            var mtext = NewEntity(new MText
            {
                Location = Point(a.GetProperty("position")),
                Height = a.TryGetProperty("height", out var h) ? h.GetDouble() : 1,
                Contents = a.GetProperty("text").GetString()!,
            }, Layer(a));
            return AppendCreatedEntity(tr, space, mtext);
        },
        Layer(a));

    /// <summary>
    /// Creates an aligned-by-rotation linear dimension that measures from start to end along the
    /// rotation angle, with the dimension line passing through dimensionLinePoint.
    /// </summary>
    private object CreateLinearDimension(JsonElement a) => Write(
        (tr, space) =>
        {
            // A named style must already exist or the transaction aborts; with no name the
            // drawing's current dimension style is used.
            var style = a.TryGetProperty("dimensionStyle", out var s) ? DimensionStyleId(tr, s.GetString()!) : Database.Dimstyle;
            // Rotation is in radians; the default 0 measures the horizontal distance between the
            // two points.
            var rotation = a.TryGetProperty("rotation", out var r) ? r.GetDouble() : 0;
            // Null dimension text lets the dimension show its measured value.
            var dim = NewEntity(new RotatedDimension(rotation, Point(a.GetProperty("start")), Point(a.GetProperty("end")),
                Point(a.GetProperty("dimensionLinePoint")), null, style), Layer(a));
            // Set again because SetDatabaseDefaults inside NewEntity resets the style to the
            // current one.
            dim.DimensionStyle = style;
            return AppendCreatedEntity(tr, space, dim);
        },
        Layer(a));

    /// <summary>
    /// Looks a dimension style up by name in the caller's transaction and throws with a hint naming
    /// the tool that creates styles.
    /// </summary>
    private ObjectId DimensionStyleId(Transaction transaction, string name)
    {
        var table = (DimStyleTable)transaction.GetObject(Database.DimStyleTableId, OpenMode.ForRead);
        if (!table.Has(name))
            throw new InvalidOperationException($"dimension style '{name}' does not exist; create it with autocad_set_dimension_style");
        return table[name];
    }

    /// <summary>
    /// Creates or updates a dimension style, optionally makes it current, and pushes the new values
    /// into every model-space dimension already using it. The returned counts cover all model-space
    /// dimensions by style name, not only the updated ones.
    /// </summary>
    private object SetDimensionStyle(JsonElement a)
    {
        // Resolved before the lock is taken, so bad input is rejected without touching the
        // drawing.
        var settings = DimensionStyleLogic.Resolve(a);
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        try
        {
            var table = (DimStyleTable)tr.GetObject(Database.DimStyleTableId, OpenMode.ForWrite);
            // Whether the style is new is decided inside the same write transaction that adds it.
            var createdStyle = !table.Has(settings.Name);
            DimStyleTableRecord style;
            ObjectId id;
            if (createdStyle)
            {
                style = new DimStyleTableRecord { Name = settings.Name };
                id = table.Add(style);
                tr.AddNewlyCreatedDBObject(style, true);
            }
            else
            {
                id = table[settings.Name];
                style = (DimStyleTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            }
            // Every listed value is written on both paths, so updating an existing style
            // overwrites these settings rather than merging them.
            style.Dimtxt = settings.TextHeight;
            style.Dimasz = settings.ArrowSize;
            style.Dimexo = settings.ExtensionOffset;
            style.Dimexe = settings.ExtensionExtend;
            style.Dimgap = settings.TextGap;
            style.Dimscale = settings.Scale;
            style.Dimdec = settings.Decimals;
            // These two fields are fixed here and are not taken from the resolved settings.
            style.Dimlunit = 2;
            style.Dimzin = 8;
            style.Dimtad = settings.TextAbove ? 1 : 0;
            style.Dimtih = false;
            style.Dimtoh = false;
            if (settings.MakeCurrent)
            {
                // Both steps are needed: Dimstyle names the current style, while SetDimstyleData
                // copies its values into the database header that new dimensions read.
                Database.Dimstyle = id;
                Database.SetDimstyleData(style);
            }
            var updated = 0;
            var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only model space is scanned; dimensions in paper-space layouts or block definitions
            // are neither counted nor updated.
            foreach (ObjectId entityId in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForRead))
            {
                if (tr.GetObject(entityId, OpenMode.ForRead) is not Dimension dim) continue;
                // Counting happens before the style filter, so counts includes every model-space
                // dimension. Example: three on Standard and two on the target style give
                // {Standard: 3, target: 2} and updatedDimensions 2. A newly created style has no
                // users, so it reports 0 updated.
                var currentStyle = ((DimStyleTableRecord)tr.GetObject(dim.DimensionStyle, OpenMode.ForRead)).Name;
                counts[currentStyle] = counts.GetValueOrDefault(currentStyle) + 1;
                if (dim.DimensionStyle != id) continue;
                // The dimension was opened for read to count it and is upgraded only when it will
                // change.
                dim.UpgradeOpen();
                dim.SetDimstyleData(style);
                // Rebuilds the dimension's graphics so the new arrow size, text height and gaps
                // show at once.
                dim.RecomputeDimensionBlock(true);
                updated++;
            }
            tr.Commit();
            return new
            {
                name = settings.Name,
                createdStyle,
                isCurrent = settings.MakeCurrent,
                textHeight = settings.TextHeight,
                arrowSize = settings.ArrowSize,
                dimensionScale = settings.Scale,
                decimals = settings.Decimals,
                updatedDimensions = updated,
                dimensionStylesInUse = counts,
            };
        }
        catch (Exception ex)
        {
            tr.Abort();
            throw new InvalidOperationException("Transaction aborted: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Adds a layer by name with an optional ACI color.
    /// </summary>
    private object CreateLayer(JsonElement a)
    {
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        try
        {
            var table = (LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForWrite);
            var name = a.GetProperty("name").GetString()!;
            // A duplicate returns success with the EXISTING layer, not a new one.
            if (table.Has(name))
                return new { name, existing = true };
            var layer = new LayerTableRecord { Name = name };
            if (a.TryGetProperty("color", out var c))
                layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)c.GetInt32());
            var id = table.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            tr.Commit();
            return Created(id);
        }
        catch (Exception ex)
        {
            tr.Abort();
            throw new InvalidOperationException("Transaction aborted: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Generic lock-plus-transaction wrapper for handlers that return their own result objects. All
    /// the action's changes commit together or none do, and the thrown error carries the
    /// "Transaction aborted:" prefix.
    /// </summary>
    private object Edit(Func<Transaction, object> action)
    {
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        try
        {
            var result = action(tr);
            tr.Commit();
            return result;
        }
        catch (Exception ex)
        {
            tr.Abort();
            throw new InvalidOperationException("Transaction aborted: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Turns the hexadecimal handle text used by this protocol into an ObjectId, e.g. "1A" becomes
    /// handle 26. Text that is not hexadecimal makes Convert throw a FormatException, which reaches
    /// the caller as an error.
    /// </summary>
    private ObjectId Id(string handle)
    {
        if (!Database.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out var id))
            throw new InvalidOperationException($"handle '{handle}' does not exist");
        return id;
    }

    /// <summary>
    /// Resolves a handle to an entity that is not erased. For write access it also refuses entities
    /// on locked layers before upgrading the open; read access skips the lock check, so callers
    /// that change the drawing from a read-opened entity call RequireUnlockedLayer themselves.
    /// </summary>
    private Entity EntityByHandle(Transaction tr, string handle, OpenMode mode)
    {
        var id = Id(handle);
        if (id.IsErased) throw new InvalidOperationException($"handle '{handle}' not found (erased)");
        // A handle of a non-entity object, such as a layer record, opens but fails the Entity cast
        // and is reported as not an entity.
        var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity
            ?? throw new InvalidOperationException($"handle '{handle}' is not an entity");
        if (mode == OpenMode.ForWrite)
        {
            RequireUnlockedLayer(tr, entity);
            entity.UpgradeOpen();
        }
        return entity;
    }

    /// <summary>
    /// Looks up the layer by the entity's layer name, so it also works for an entity not yet added
    /// to the database, as long as that layer exists.
    /// </summary>
    private void RequireUnlockedLayer(Transaction tr, Entity entity)
    {
        var layers = (LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForRead);
        if (((LayerTableRecord)tr.GetObject(layers[entity.Layer], OpenMode.ForRead)).IsLocked)
            throw new InvalidOperationException($"layer '{entity.Layer}' is locked; unlock it with autocad_set_layer_state");
    }

    // Transform tools share one shape: lockDocument + transaction, entity
    // opened ForWrite via GetObject, TransformBy.
    private object Transform(JsonElement a, Func<JsonElement, Matrix3d> matrix) => Edit(tr =>
    {
        var entity = EntityByHandle(tr, a.GetProperty("handle").GetString()!, OpenMode.ForWrite);
        entity.TransformBy(matrix(a));
        return new { handle = entity.Handle.ToString() };
    });
    /// <summary>
    /// Displacement by the vector from "from" to "to": from (0,0) to (10,5) shifts the entity by 10
    /// in X and 5 in Y.
    /// </summary>
    private object Move(JsonElement a) => Transform(a, x => Matrix3d.Displacement(Point(x.GetProperty("to")) - Point(x.GetProperty("from"))));
    /// <summary>
    /// Rotation angle in radians about an axis parallel to world Z through basePoint; positive
    /// values turn counterclockwise seen from above.
    /// </summary>
    private object Rotate(JsonElement a) => Transform(a, x => Matrix3d.Rotation(x.GetProperty("angle").GetDouble(), Vector3d.ZAxis, Point(x.GetProperty("basePoint"))));
    /// <summary>
    /// One factor for all three axes, with basePoint as the fixed point.
    /// </summary>
    private object Scale(JsonElement a) => Transform(a, x => Matrix3d.Scaling(x.GetProperty("factor").GetDouble(), Point(x.GetProperty("basePoint"))));
    /// <summary>
    /// Reflects about the line through axisStart and axisEnd.
    /// </summary>
    private object Mirror(JsonElement a) => Transform(a, x => Matrix3d.Mirroring(new Line3d(Point(x.GetProperty("axisStart")), Point(x.GetProperty("axisEnd")))));

    /// <summary>
    /// Duplicates an entity displaced by to minus from. The clone keeps the source's layer and
    /// other properties and always goes into model space.
    /// </summary>
    private object Copy(JsonElement a) => Edit(tr =>
    {
        var source = EntityByHandle(tr, a.GetProperty("handle").GetString()!, OpenMode.ForRead);
        // The source is opened only for read, so its layer lock is checked here; the copy lands on
        // that same layer.
        RequireUnlockedLayer(tr, source);
        var clone = (Entity)source.Clone();
        clone.TransformBy(Matrix3d.Displacement(Point(a.GetProperty("to")) - Point(a.GetProperty("from"))));
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForWrite);
        var id = space.AppendEntity(clone);
        tr.AddNewlyCreatedDBObject(clone, true);
        return Created(id);
    });

    /// <summary>
    /// Adds the offset curves that AutoCAD computes for a curve at the given distance; the source
    /// curve is left unchanged.
    /// </summary>
    private object Offset(JsonElement a) => Edit(tr =>
    {
        if (EntityByHandle(tr, a.GetProperty("handle").GetString()!, OpenMode.ForRead) is not Curve curve)
            throw new InvalidOperationException("Offset requires a curve.");
        RequireUnlockedLayer(tr, curve);
        // The result may hold several curves or none, so all the new handles are returned as a
        // list.
        var copies = curve.GetOffsetCurves(a.GetProperty("distance").GetDouble());
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForWrite);
        var ids = new List<string>();
        foreach (DBObject copy in copies)
        {
            // Results that are not entities never enter the database and would leak unless
            // disposed here.
            if (copy is not Entity entity) { copy.Dispose(); continue; }
            var id = space.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            ids.Add(id.Handle.ToString());
        }
        return new { objectIds = ids };
    });

    /// <summary>
    /// The handle text is read before Erase; an erased handle is then rejected by EntityByHandle
    /// and GetEntity.
    /// </summary>
    private object Erase(JsonElement a) => Edit(tr =>
    {
        var entity = EntityByHandle(tr, a.GetProperty("handle").GetString()!, OpenMode.ForWrite);
        var handle = entity.Handle.ToString();
        entity.Erase();
        return new { handle, erased = true };
    });

    /// <summary>
    /// Applies any mix of layer, color, linetype and lineweight in one transaction; a missing layer
    /// or linetype aborts all the changes. Only the layer the entity is on now is checked for a
    /// lock, not the destination layer.
    /// </summary>
    private object SetProperties(JsonElement a) => Edit(tr =>
    {
        var entity = EntityByHandle(tr, a.GetProperty("handle").GetString()!, OpenMode.ForWrite);
        RequireUnlockedLayer(tr, entity);
        if (a.TryGetProperty("layer", out var layer))
        {
            var name = layer.GetString()!;
            var target = (LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForRead);
            if (!target.Has(name)) throw new InvalidOperationException($"layer '{name}' does not exist; create it with autocad_create_layer");
            entity.Layer = name;
        }
        if (a.TryGetProperty("color", out var color))
            entity.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)color.GetInt32());
        if (a.TryGetProperty("linetype", out var linetype))
        {
            var name = linetype.GetString()!;
            var target = (LinetypeTable)tr.GetObject(Database.LinetypeTableId, OpenMode.ForRead);
            if (!target.Has(name)) throw new InvalidOperationException($"linetype '{name}' does not exist");
            entity.Linetype = name;
        }
        if (a.TryGetProperty("lineweight", out var lineweight))
            entity.LineWeight = (LineWeight)lineweight.GetInt32();
        return new { handle = entity.Handle.ToString() };
    });

    /// <summary>
    /// Creates a named block from copies of existing entities plus optional attribute definitions.
    /// The originals stay where they are, and the copies keep their world coordinates, so basePoint
    /// becomes the insertion point relative to that geometry. A bad handle anywhere aborts the
    /// transaction, which also removes the new block record.
    /// </summary>
    private object CreateBlockDefinition(JsonElement a) => Edit(tr =>
    {
        var name = a.GetProperty("name").GetString()!;
        var table = (BlockTable)tr.GetObject(Database.BlockTableId, OpenMode.ForWrite);
        if (table.Has(name)) throw new InvalidOperationException($"block '{name}' already exists");
        var block = new BlockTableRecord { Name = name, Origin = Point(a.GetProperty("basePoint")) };
        var id = table.Add(block);
        tr.AddNewlyCreatedDBObject(block, true);
        foreach (var handle in a.GetProperty("handles").EnumerateArray())
        {
            // Clone gives an unsaved copy that belongs to no block until it is appended here.
            var source = (Entity)EntityByHandle(tr, handle.GetString()!, OpenMode.ForRead).Clone();
            block.AppendEntity(source);
            tr.AddNewlyCreatedDBObject(source, true);
        }
        if (a.TryGetProperty("attributes", out var attributes))
            foreach (var item in attributes.EnumerateArray())
            {
                // prompt and default fall back to empty strings; tag, position and height are
                // required.
                var attribute = new AttributeDefinition
                {
                    Tag = item.GetProperty("tag").GetString()!,
                    Prompt = item.TryGetProperty("prompt", out var p) ? p.GetString()! : "",
                    TextString = item.TryGetProperty("default", out var d) ? d.GetString()! : "",
                    Position = Point(item.GetProperty("position")),
                    Height = item.GetProperty("height").GetDouble(),
                };
                attribute.SetDatabaseDefaults(Database);
                block.AppendEntity(attribute);
                tr.AddNewlyCreatedDBObject(attribute, true);
            }
        return new { name, handle = id.Handle.ToString() };
    });

    /// <summary>
    /// Inserts a block reference into model space and fills in its attribute references from the
    /// definition.
    /// </summary>
    private object InsertBlock(JsonElement a) => Edit(tr =>
    {
        var name = a.GetProperty("name").GetString()!;
        var table = (BlockTable)tr.GetObject(Database.BlockTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new InvalidOperationException($"block '{name}' does not exist");
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForWrite);
        var reference = new BlockReference(Point(a.GetProperty("position")), table[name]);
        reference.SetDatabaseDefaults(Database);
        // rotation is in radians; scale is one uniform factor for X, Y and Z.
        if (a.TryGetProperty("rotation", out var rotation)) reference.Rotation = rotation.GetDouble();
        if (a.TryGetProperty("scale", out var scale))
            reference.ScaleFactors = new Scale3d(scale.GetDouble());
        if (a.TryGetProperty("layer", out var layer))
        {
            var layerName = layer.GetString()!;
            if (!((LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForRead)).Has(layerName))
                throw new InvalidOperationException($"layer '{layerName}' does not exist; create it with autocad_create_layer");
            reference.Layer = layerName;
        }
        // The reference is in the database before any attribute is added, since AppendAttribute
        // needs an owner that is database-resident.
        var id = space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        var definition = (BlockTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
        foreach (ObjectId member in definition)
        {
            // Constant attributes live only in the definition, so no instance is made for them.
            if (tr.GetObject(member, OpenMode.ForRead) is not AttributeDefinition attribute || attribute.Constant) continue;
            var instance = new AttributeReference();
            instance.SetDatabaseDefaults(Database);
            // Uses the reference's transform, so the rotation and scale set above must already be
            // applied to place the attribute correctly.
            instance.SetAttributeFromBlock(attribute, reference.BlockTransform);
            // Values are matched to definitions by exact tag; tags without a value keep the
            // definition's default, and unknown keys are ignored.
            if (a.TryGetProperty("attributes", out var attributes) && attributes.TryGetProperty(attribute.Tag, out var value))
                instance.TextString = value.GetString()!;
            reference.AttributeCollection.AppendAttribute(instance);
            tr.AddNewlyCreatedDBObject(instance, true);
        }
        return Created(id);
    });

    /// <summary>
    /// Lists tag and value of each attribute on a block reference in the order the reference stores
    /// them.
    /// </summary>
    private object ListBlockAttributes(JsonElement a) => Edit(tr =>
    {
        var reference = EntityByHandle(tr, a.GetProperty("handle").GetString()!, OpenMode.ForRead)
            as BlockReference ?? throw new InvalidOperationException("Handle is not a block reference.");
        return new
        {
            attributes = reference.AttributeCollection.Cast<ObjectId>()
                .Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead))
                .Select(x => new { tag = x.Tag, value = x.TextString }).ToArray(),
        };
    });

    /// <summary>
    /// Writes attribute values by tag. Every key in "attributes" must match a tag on the reference:
    /// the count of updated attributes is compared with the key count and a mismatch throws, which
    /// rolls back every change in the call. Example: keys A, B and Z on a reference with A and B
    /// give updated 2 against 3 keys, so nothing is saved.
    /// </summary>
    private object SetBlockAttributes(JsonElement a) => Edit(tr =>
    {
        var reference = EntityByHandle(tr, a.GetProperty("handle").GetString()!, OpenMode.ForWrite)
            as BlockReference ?? throw new InvalidOperationException("Handle is not a block reference.");
        var values = a.GetProperty("attributes");
        var updated = 0;
        foreach (ObjectId id in reference.AttributeCollection)
        {
            var attribute = (AttributeReference)tr.GetObject(id, OpenMode.ForWrite);
            if (values.TryGetProperty(attribute.Tag, out var value)) { attribute.TextString = value.GetString()!; updated++; }
        }
        if (updated != values.EnumerateObject().Count()) throw new InvalidOperationException("One or more attribute tags do not exist.");
        return new { handle = reference.Handle.ToString(), updated };
    });

    /// <summary>
    /// Changes only the flags that are present and returns the layer's resulting state.
    /// </summary>
    private object SetLayerState(JsonElement a) => Edit(tr =>
    {
        var name = a.GetProperty("name").GetString()!;
        var table = (LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new InvalidOperationException($"layer '{name}' does not exist; create it with autocad_create_layer");
        var layer = (LayerTableRecord)tr.GetObject(table[name], OpenMode.ForWrite);
        // The protocol's "on" is the opposite of AutoCAD's IsOff.
        if (a.TryGetProperty("on", out var on)) layer.IsOff = !on.GetBoolean();
        if (a.TryGetProperty("frozen", out var frozen)) layer.IsFrozen = frozen.GetBoolean();
        if (a.TryGetProperty("locked", out var locked)) layer.IsLocked = locked.GetBoolean();
        return new { name, on = !layer.IsOff, frozen = layer.IsFrozen, locked = layer.IsLocked };
    });

    /// <summary>
    /// Fits the current view to the drawing extents with a margin. Edit's transaction is unused; it
    /// supplies the lock.
    /// </summary>
    private object ZoomExtents(JsonElement a) => Edit(_ =>
    {
        // Recalculates the stored extents first so that erased or moved geometry does not affect
        // the result.
        Database.UpdateExt(false);
        // Paper-space extents are used only when a layout is shown and paper space itself is
        // active (CVPORT 1), not a model-space viewport.
        var paperView = !Database.TileMode && Convert.ToInt32(AcadApplication.GetSystemVariable("CVPORT")) == 1;
        var minimum = paperView ? Database.Pextmin : Database.Extmin;
        var maximum = paperView ? Database.Pextmax : Database.Extmax;
        // An empty drawing has a minimum beyond its maximum, which is rejected here instead of
        // producing a nonsensical view.
        if (minimum.X > maximum.X || minimum.Y > maximum.Y)
            throw new InvalidOperationException("Drawing extents are unavailable.");
        using var viewTable = Document.Editor.GetCurrentView();
        // Builds the transform from view coordinates to world coordinates out of the view
        // direction, target and twist; its inverse below brings the world extents into the view's
        // own plane.
        var toWorld = Matrix3d.PlaneToWorld(viewTable.ViewDirection);
        toWorld = Matrix3d.Displacement(viewTable.Target - Point3d.Origin) * toWorld;
        toWorld = Matrix3d.Rotation(-viewTable.ViewTwist, viewTable.ViewDirection, viewTable.Target) * toWorld;
        var view = new Extents3d(minimum, maximum);
        view.TransformBy(toWorld.Inverse());
        // Widens or heightens the extents to the view's aspect ratio. Example: a 20 by 10 view has
        // ratio 2; extents 100 wide and 20 high give 100 > 40, so height becomes 50 and the view
        // is set to 110 by 55. Sizes below 1 are raised to 1 so a point-like drawing still gives a
        // usable view.
        var xRatio = viewTable.Width / viewTable.Height;
        var viewWidth = Math.Max(view.MaxPoint.X - view.MinPoint.X, 1);
        var viewHeight = Math.Max(view.MaxPoint.Y - view.MinPoint.Y, 1);
        if (viewWidth > viewHeight * xRatio) viewHeight = viewWidth / xRatio;
        viewTable.CenterPoint = new Point2d(
            (view.MinPoint.X + view.MaxPoint.X) / 2,
            (view.MinPoint.Y + view.MaxPoint.Y) / 2);
        // The 1.1 factor leaves a ten percent margin around the extents.
        viewTable.Width = viewWidth * 1.1;
        viewTable.Height = viewHeight * 1.1;
        Document.Editor.SetCurrentView(viewTable);
        return new { extentMin = new[] { minimum.X, minimum.Y }, extentMax = new[] { maximum.X, maximum.Y } };
    });

    /// <summary>
    /// Saves the active drawing to a new .dwg path by queuing a SAVEAS command; the returned task
    /// settles when that command ends, is cancelled or fails.
    /// </summary>
    private Task<object> SaveAsAsync(JsonElement a)
    {
        // Relative paths resolve against the process's current directory.
        var path = Path.GetFullPath(a.GetProperty("path").GetString()!);
        if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("path must end with .dwg");
        // The path is embedded in a command string, so a quote or newline
        // could append further AutoCAD commands.
        if (path.IndexOfAny(['"', '\r', '\n']) >= 0)
            throw new InvalidOperationException("path contains a character invalid for the SAVEAS command");
        // An existing file is refused, so this tool never overwrites.
        if (File.Exists(path)) throw new InvalidOperationException("target file already exists; overwrite refused");
        // SAVEAS runs as a command; the task completes when the command ends,
        // is cancelled or fails.
        var document = Document;
        // The original FILEDIA value is kept so it can be restored whatever the outcome.
        var fileDia = AcadApplication.GetSystemVariable("FILEDIA");
        // Continuations run asynchronously so awaiting code does not run inline inside AutoCAD's
        // command event.
        var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Declared before Complete so the local function can unsubscribe them; they are assigned
        // below.
        CommandEventHandler? ended = null, cancelled = null, failed = null;
        // Runs once per command outcome: unsubscribes all three handlers, restores FILEDIA, then
        // checks that the file exists and the document is now named after it. Only the first error
        // is kept, and TrySet makes any later call harmless.
        void Complete(string? error)
        {
            try
            {
                document.CommandEnded -= ended;
                document.CommandCancelled -= cancelled;
                document.CommandFailed -= failed;
                try { AcadApplication.SetSystemVariable("FILEDIA", fileDia); }
                catch (Exception restoreFailure) { error ??= $"FILEDIA restore failed: {restoreFailure.Message}"; }
                // Ending without an error is not enough; the saved file must exist and the active
                // document must now point at that exact path, compared case-insensitively.
                if (error is null && (!File.Exists(path) ||
                    !string.Equals(Path.GetFullPath(document.Name), path, StringComparison.OrdinalIgnoreCase)))
                    error = "SAVEAS ended without attaching the active drawing to the target file.";
            }
            catch (Exception restoreFailure) { error = restoreFailure.Message; }
            if (error is null) completion.TrySetResult(new { path });
            else completion.TrySetException(new InvalidOperationException("Save failed: " + error));
        }
        // Events from any other command are ignored, so the task waits for the SAVEAS outcome
        // only.
        ended = (_, e) => { if (string.Equals(e.GlobalCommandName, "SAVEAS", StringComparison.OrdinalIgnoreCase)) Complete(null); };
        cancelled = (_, e) => { if (string.Equals(e.GlobalCommandName, "SAVEAS", StringComparison.OrdinalIgnoreCase)) Complete("SAVEAS was cancelled."); };
        failed = (_, e) => { if (string.Equals(e.GlobalCommandName, "SAVEAS", StringComparison.OrdinalIgnoreCase)) Complete("SAVEAS command failed."); };
        try
        {
            // FILEDIA 0 makes SAVEAS read the file name from the command line instead of opening a
            // file dialog.
            AcadApplication.SetSystemVariable("FILEDIA", 0);
            document.CommandEnded += ended;
            document.CommandCancelled += cancelled;
            document.CommandFailed += failed;
            // Queued to run after this method returns, so the result is only known once an event
            // fires; a setup failure completes the task at once with that message.
            document.SendStringToExecute(SaveAsCommand.Build(path), true, false, false);
        }
        catch (Exception ex) { Complete(ex.Message); }
        return completion.Task;
    }

    // Validation shared by every file-producing tool: absolute, unused, and
    // its parent must exist.
    private static string NewPath(JsonElement a)
    {
        // Refuses an existing file and also an existing directory of the same name.
        var path = Path.GetFullPath(a.GetProperty("path").GetString()!);
        if (File.Exists(path) || Directory.Exists(path))
            throw new InvalidOperationException("target already exists; overwrite refused");
        var directory = Path.GetDirectoryName(path);
        if (!Directory.Exists(directory)) throw new InvalidOperationException("target directory does not exist");
        return path;
    }

    /// <summary>
    /// Creates a new paper-space layout through the layout manager; a duplicate name throws instead
    /// of returning the existing layout.
    /// </summary>
    private object CreateLayout(JsonElement a) => Edit(_ =>
    {
        var name = a.GetProperty("name").GetString()!;
        var manager = LayoutManager.Current;
        if (manager.LayoutExists(name)) throw new InvalidOperationException($"layout '{name}' already exists");
        var id = manager.CreateLayout(name);
        return new { name, handle = id.Handle.ToString() };
    });

    /// <summary>
    /// Switches the shown layout under a document lock; no transaction is used.
    /// </summary>
    private object SetCurrentLayout(JsonElement a)
    {
        using var lockDoc = Document.LockDocument();
        var name = a.GetProperty("name").GetString()!;
        if (!LayoutManager.Current.LayoutExists(name))
            throw new InvalidOperationException($"layout '{name}' does not exist");
        LayoutManager.Current.CurrentLayout = name;
        return new { name };
    }

    /// <summary>
    /// Adds a floating viewport to a named paper-space layout and makes that layout current first.
    /// The switch is done in its own lock and finished before Edit opens its transaction, and the
    /// layout is checked again inside.
    /// </summary>
    private object CreateViewport(JsonElement a)
    {
        var name = a.GetProperty("layout").GetString()!;
        // "Model" is rejected in any letter case because a viewport here needs paper space.
        if (name.Equals("Model", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("viewport requires a paper-space layout");
        using (Document.LockDocument())
        {
            if (!LayoutManager.Current.LayoutExists(name))
                throw new InvalidOperationException($"layout '{name}' does not exist");
            if (LayoutManager.Current.CurrentLayout != name)
                LayoutManager.Current.CurrentLayout = name;
        }
        return Edit(tr =>
        {
            var layouts = (DBDictionary)tr.GetObject(Database.LayoutDictionaryId, OpenMode.ForRead);
            if (!layouts.Contains(name)) throw new InvalidOperationException($"layout '{name}' does not exist");
            var layout = (Layout)tr.GetObject(layouts.GetAt(name), OpenMode.ForRead);
            var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            var center = Point(a.GetProperty("center"));
            var viewCenter = Point(a.GetProperty("viewCenter"));
            var width = a.GetProperty("width").GetDouble();
            var height = a.GetProperty("height").GetDouble();
            var scale = a.GetProperty("scale").GetDouble();
            var viewport = new Viewport();
            viewport.SetDatabaseDefaults(Database);
            // SetDatabaseDefaults gave the viewport the current layer, and that layer is checked
            // before the viewport is added.
            RequireUnlockedLayer(tr, viewport);
            var id = space.AppendEntity(viewport);
            // Size, view and scale are set after the viewport is in the database, and On is set
            // last.
            tr.AddNewlyCreatedDBObject(viewport, true);
            viewport.CenterPoint = center;
            viewport.Width = width;
            viewport.Height = height;
            viewport.ViewCenter = new Point2d(viewCenter.X, viewCenter.Y);
            // CustomScale is paper units per model unit, so 0.01 shows the model at 1:100.
            viewport.CustomScale = scale;
            viewport.On = true;
            return new { layout = name, handle = id.Handle.ToString() };
        });
    }

    /// <summary>
    /// Plots one layout to a new PDF through the "DWG To PDF.pc3" device in the foreground and
    /// returns the file size. The layout's saved settings are copied and overridden in memory; the
    /// layout itself is not changed.
    /// </summary>
    private object PlotToPdf(JsonElement a)
    {
        var path = NewPath(a);
        using var lockDoc = Document.LockDocument();
        // Refuses to start while another plot is running.
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            throw new InvalidOperationException("plot engine is busy");
        using var tr = Database.TransactionManager.StartTransaction();
        var layoutName = a.GetProperty("layout").GetString()!;
        var layouts = (DBDictionary)tr.GetObject(Database.LayoutDictionaryId, OpenMode.ForRead);
        if (!layouts.Contains(layoutName)) throw new InvalidOperationException($"layout '{layoutName}' does not exist");
        var layout = (Layout)tr.GetObject(layouts.GetAt(layoutName), OpenMode.ForRead);
        using var settings = new PlotSettings(layout.ModelType);
        settings.CopyFrom(layout);
        var validator = PlotSettingsValidator.Current;
        validator.SetPlotConfigurationName(settings, "DWG To PDF.pc3", null);
        // Refreshes the media and style lists after the device changes, so the name check below
        // sees that device's media names.
        validator.RefreshLists(settings);
        if (a.TryGetProperty("paperSize", out var paperSize))
        {
            var media = paperSize.GetString()!;
            var names = validator.GetCanonicalMediaNameList(settings).Cast<string>().ToArray();
            // paperSize must be a canonical media name of the PDF device; the error lists at most
            // the first 20 available names.
            if (!names.Contains(media, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"paperSize '{media}' is unavailable; canonical media names: {string.Join(", ", names.Take(20))}");
            validator.SetCanonicalMediaName(settings, media);
        }
        if (a.TryGetProperty("plotStyle", out var plotStyle))
            validator.SetCurrentStyleSheet(settings, plotStyle.GetString());
        using var info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
        using var infoValidator = new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled };
        infoValidator.Validate(info);
        // Nothing in the database was changed; the transaction is committed before plotting, while
        // the settings object stays alive for the plot.
        tr.Commit();
        var originalBackground = AcadApplication.GetSystemVariable("BACKGROUNDPLOT");
        try
        {
            // Background plotting is turned off so the engine writes the file before these calls
            // return; the finally restores the user's value.
            AcadApplication.SetSystemVariable("BACKGROUNDPLOT", 0);
            using var engine = PlotFactory.CreatePublishEngine();
            engine.BeginPlot(null, null);
            // One copy, plotted to a file at path.
            engine.BeginDocument(info, Document.Name, null, 1, true, path);
            using var page = new PlotPageInfo();
            engine.BeginPage(page, info, true, null);
            engine.BeginGenerateGraphics(null);
            engine.EndGenerateGraphics(null);
            engine.EndPage(null);
            engine.EndDocument(null);
            engine.EndPlot(null);
        }
        finally
        {
            AcadApplication.SetSystemVariable("BACKGROUNDPLOT", originalBackground);
        }
        // Waits up to 50 × 100 ms, five seconds, for the file to exist with nonzero length.
        for (var i = 0; i < 50 && (!File.Exists(path) || new FileInfo(path).Length == 0); i++)
            Thread.Sleep(100);
        if (!File.Exists(path)) throw new InvalidOperationException("plot ended without creating a PDF");
        var length = new FileInfo(path).Length;
        if (length <= 0) throw new InvalidOperationException("plot ended without a nonempty PDF");
        return new { outputPath = path, byteLength = length };
    }

    /// <summary>
    /// Writes a copy of the whole drawing to a new DWG in a chosen file version; the active
    /// document keeps its own file name.
    /// </summary>
    private object ExportDwgCopy(JsonElement a)
    {
        var path = NewPath(a);
        using var lockDoc = Document.LockDocument();
        if (Database.TransactionManager.TopTransaction is not null)
            throw new InvalidOperationException("cannot export while a transaction is open");
        // Only 2010, 2013 and 2018 are accepted; any other number throws before anything is
        // written.
        var version = a.GetProperty("version").GetInt32() switch
        {
            2013 => DwgVersion.AC1027,
            2010 => DwgVersion.AC1024,
            2018 => DwgVersion.AC1032,
            _ => throw new InvalidOperationException("unsupported DWG version"),
        };
        // Wblock copies the database into a separate in-memory database, which is saved and then
        // disposed.
        using var copy = Database.Wblock();
        copy.SaveAs(path, version);
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            throw new InvalidOperationException("DWG copy was not written");
        return new { outputPath = path, version = a.GetProperty("version").GetInt32(), byteLength = new FileInfo(path).Length };
    }

    /// <summary>
    /// Finds unused layers, blocks, text styles and dimension styles, and erases them unless this
    /// is a dry run. Each table gets one Purge pass, and all erasures commit together through Edit.
    /// </summary>
    private object Purge(JsonElement a) => Edit(tr =>
    {
        // dryRun defaults to true; only an explicit false erases anything.
        var dryRun = !a.TryGetProperty("dryRun", out var d) || d.ValueKind != JsonValueKind.False;
        var names = new Dictionary<string, string[]>();
        foreach (var (kind, tableId) in new[] { ("layers", Database.LayerTableId), ("blocks", Database.BlockTableId), ("textStyles", Database.TextStyleTableId), ("dimensionStyles", Database.DimStyleTableId) })
        {
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead)) ids.Add(id);
            // Purge takes out every id something still uses, leaving only the unused ones.
            Database.Purge(ids);
            names[kind] = ids.Cast<ObjectId>().Select(id =>
            {
                // Erasing happens inside the Select, which runs when ToArray forces it, still
                // within the loop and the transaction.
                var record = (SymbolTableRecord)tr.GetObject(id, dryRun ? OpenMode.ForRead : OpenMode.ForWrite);
                if (!dryRun) record.Erase();
                return record.Name;
            }).ToArray();
        }
        return new { dryRun, purged = !dryRun, layers = names["layers"], blocks = names["blocks"], textStyles = names["textStyles"], dimensionStyles = names["dimensionStyles"] };
    });

    /// <summary>
    /// Async counterpart of Handle for the audit tool; missing arguments become an empty object, as
    /// in Handle.
    /// </summary>
    public async Task<JsonElement> HandleAuditAsync(JsonElement request)
    {
        var args = request.TryGetProperty("arguments", out var a) ? a : JsonDocument.Parse("{}").RootElement;
        var validation = CoreValidation.Validate("autocad_audit", args);
        if (!validation.IsValid) return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, validation.Error));
        try
        {
            var result = await AuditAsync(args);
            return JsonSerializer.SerializeToElement(new BridgeResponse(true, result, null));
        }
        catch (Exception ex)
        {
            return JsonSerializer.SerializeToElement(new BridgeResponse(false, null, new BridgeError("autocad_error", ex.Message)));
        }
    }

    /// <summary>
    /// Runs AUDIT through a queued command and reads the error counts from the report file AutoCAD
    /// writes next to the drawing. The task settles when the AUDIT command ends, is cancelled or
    /// fails.
    /// </summary>
    private Task<object> AuditAsync(JsonElement a)
    {
        var document = Document;
        // The report goes beside the drawing file, so an unsaved drawing without a full path
        // cannot produce one.
        if (!Path.IsPathFullyQualified(document.Name))
            throw new InvalidOperationException("audit counts require a saved drawing");
        if (Database.TransactionManager.TopTransaction is not null)
            throw new InvalidOperationException("cannot audit while a transaction is open");
        // The log shares the drawing's name: plan.dwg gives plan.adt.
        var log = Path.ChangeExtension(document.Name, ".adt");
        // The earlier write time, or DateTime.MinValue when no log exists, lets Complete tell a
        // new report from an old one.
        var previousLogWrite = File.Exists(log) ? File.GetLastWriteTimeUtc(log) : DateTime.MinValue;
        var originalAuditCtl = AcadApplication.GetSystemVariable("AUDITCTL");
        // fix is false unless the argument is explicitly true; it answers AUDIT's question about
        // fixing errors.
        var fix = a.TryGetProperty("fix", out var f) && f.GetBoolean();
        var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        CommandEventHandler? ended = null, cancelled = null, failed = null;
        // Unsubscribes, restores AUDITCTL, then requires a report written after the earlier
        // timestamp before parsing its found and fixed counts. Any failure becomes the task's
        // exception.
        void Complete(string? error)
        {
            document.CommandEnded -= ended;
            document.CommandCancelled -= cancelled;
            document.CommandFailed -= failed;
            try { AcadApplication.SetSystemVariable("AUDITCTL", originalAuditCtl); }
            catch (Exception restoreFailure) { error ??= $"AUDITCTL restore failed: {restoreFailure.Message}"; }
            if (error is null)
            {
                try
                {
                    if (!File.Exists(log) || File.GetLastWriteTimeUtc(log) <= previousLogWrite)
                        throw new InvalidOperationException("AUDIT did not create a fresh report");
                    var (errorsFound, errorsFixed) = OutputLogic.ParseAuditCounts(File.ReadAllText(log));
                    completion.TrySetResult(new { errorsFound, errorsFixed, reportPath = log });
                    return;
                }
                catch (Exception readFailure) { error = "audit report could not be read: " + readFailure.Message; }
            }
            completion.TrySetException(new InvalidOperationException(error));
        }
        ended = (_, e) => { if (string.Equals(e.GlobalCommandName, "AUDIT", StringComparison.OrdinalIgnoreCase)) Complete(null); };
        cancelled = (_, e) => { if (string.Equals(e.GlobalCommandName, "AUDIT", StringComparison.OrdinalIgnoreCase)) Complete("AUDIT was cancelled"); };
        failed = (_, e) => { if (string.Equals(e.GlobalCommandName, "AUDIT", StringComparison.OrdinalIgnoreCase)) Complete("AUDIT command failed"); };
        try
        {
            // AUDITCTL 1 makes AUDIT write its .adt report file.
            AcadApplication.SetSystemVariable("AUDITCTL", 1);
            document.CommandEnded += ended;
            document.CommandCancelled += cancelled;
            document.CommandFailed += failed;
            // The two queued lines start AUDIT and answer its fix prompt with Y or N.
            document.SendStringToExecute("_.AUDIT\n" + (fix ? "_Y\n" : "_N\n"), true, false, false);
        }
        catch (Exception ex) { Complete(ex.Message); }
        return completion.Task;
    }

    /// <summary>
    /// Attaches or overlays an external drawing under a new block name and places one reference to
    /// it in model space at position.
    /// </summary>
    private object AttachXref(JsonElement a) => Edit(tr =>
    {
        var path = Path.GetFullPath(a.GetProperty("path").GetString()!);
        if (!File.Exists(path)) throw new InvalidOperationException("xref file does not exist");
        var name = a.GetProperty("name").GetString()!;
        // The name must be unused in the block table, since an xref is stored as a block record.
        if (((BlockTable)tr.GetObject(Database.BlockTableId, OpenMode.ForRead)).Has(name))
            throw new InvalidOperationException($"block or xref '{name}' already exists");
        var xrefId = a.TryGetProperty("overlay", out var overlay) && overlay.GetBoolean()
            ? Database.OverlayXref(path, name)
            : Database.AttachXref(path, name);
        // A null id means the attach produced no block record, and no reference is created.
        if (xrefId.IsNull) throw new InvalidOperationException("xref attachment failed");
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForWrite);
        var reference = new BlockReference(Point(a.GetProperty("position")), xrefId);
        reference.SetDatabaseDefaults(Database);
        // The new reference carries the current layer from SetDatabaseDefaults, and that layer
        // must be unlocked.
        RequireUnlockedLayer(tr, reference);
        var id = space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        return new { name, handle = id.Handle.ToString() };
    });

    /// <summary>
    /// Lists block table records that come from external references, with their stored path and
    /// whether each is an overlay.
    /// </summary>
    private object ListXrefs(JsonElement a)
    {
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        var xrefs = ((BlockTable)tr.GetObject(Database.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
            .Where(x => x.IsFromExternalReference)
            .Select(x => new { name = x.Name, path = x.PathName, overlay = x.IsFromOverlayReference, handle = x.Handle.ToString() })
            .ToArray();
        tr.Commit();
        return new { xrefs };
    }

    /// <summary>
    /// Detaches a named xref after checking that none of its references sits on a locked layer; a
    /// plain block name is rejected.
    /// </summary>
    private object DetachXref(JsonElement a) => Edit(tr =>
    {
        var name = a.GetProperty("name").GetString()!;
        var table = (BlockTable)tr.GetObject(Database.BlockTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new InvalidOperationException($"xref '{name}' does not exist");
        var id = table[name];
        var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
        if (!block.IsFromExternalReference) throw new InvalidOperationException($"'{name}' is not an xref");
        // All references are checked before DetachXref runs, so one locked reference stops the
        // detach entirely.
        foreach (ObjectId referenceId in block.GetBlockReferenceIds(true, false))
            if (tr.GetObject(referenceId, OpenMode.ForRead) is Entity reference)
                RequireUnlockedLayer(tr, reference);
        Database.DetachXref(id);
        return new { name, detached = true };
    });

    /// <summary>
    /// Writes model-space entities that pass the optional filters to a new CSV file with one header
    /// row. Filters combine, so an entity must pass all that are given.
    /// </summary>
    private object ExtractData(JsonElement a)
    {
        var path = NewPath(a);
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForRead);
        var rows = new List<string>
        {
            OutputLogic.CsvRow(new object[] { "handle", "type", "layer", "color", "length", "area", "blockName", "attributes" }),
        };
        foreach (ObjectId id in space)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
            var type = entity.GetType().Name;
            // entityTypes matches the runtime class name case-insensitively, such as "Line",
            // "Circle" or "BlockReference".
            if (a.TryGetProperty("entityTypes", out var types) &&
                !types.EnumerateArray().Any(x => string.Equals(x.GetString(), type, StringComparison.OrdinalIgnoreCase))) continue;
            // The layer filter compares names exactly, including letter case.
            if (a.TryGetProperty("layer", out var layer) && entity.Layer != layer.GetString()) continue;
            var reference = entity as BlockReference;
            var blockName = reference is null ? "" : ((BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead)).Name;
            // Entities that are not block references have an empty block name, so a blockName
            // filter leaves them out.
            if (a.TryGetProperty("blockName", out var wanted) &&
                !string.Equals(blockName, wanted.GetString(), StringComparison.OrdinalIgnoreCase)) continue;
            // Attributes become "TAG=value" pairs joined by semicolons, e.g. "NO=12;ROOM=Lab".
            var attributes = reference is null ? "" : string.Join(";", reference.AttributeCollection.Cast<ObjectId>()
                .Select(x => (AttributeReference)tr.GetObject(x, OpenMode.ForRead))
                .Select(x => x.Tag + "=" + x.TextString));
            object? length = null;
            if (entity is Curve curve)
            {
                // Length is the arc length from start to end parameter; curves that cannot report
                // it get an empty cell.
                try { length = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam); }
                catch (AcException) { }
            }
            // Area is given for closed polylines, for open ones with more than two vertices whose
            // first and last points coincide within 1e-9, and for circles and regions; everything
            // else gets an empty cell.
            object? area = entity switch
            {
                Polyline pl when pl.Closed || (pl.NumberOfVertices > 2 &&
                    pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) <= 1e-9) => pl.Area,
                Circle circle => circle.Area,
                Region region => region.Area,
                _ => null,
            };
            rows.Add(OutputLogic.CsvRow(new object?[] { entity.Handle.ToString(), type, entity.Layer, entity.Color.ColorIndex, length, area, blockName, attributes }));
        }
        // All data is gathered and the transaction committed before the file is opened.
        tr.Commit();
        // CreateNew fails if the file appeared since NewPath checked, so an existing file is never
        // overwritten.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(true)))
            foreach (var row in rows) writer.WriteLine(row);
        // rowCount leaves out the header row.
        return new { path, rowCount = rows.Count - 1 };
    }

    /// <summary>
    /// Reports product name, major version and active document name; it throws when no document is
    /// open.
    /// </summary>
    private object GetSession(JsonElement a) => new
    {
        product = AcadApplication.GetSystemVariable("PRODUCT"),
        version = AcadApplication.Version.Major,
        document = Document.Name,
    };

    /// <summary>
    /// Summarizes the active document's state and its next handle seed.
    /// </summary>
    private object GetDocument(JsonElement a)
    {
        using var lockDoc = Document.LockDocument();
        // Any nonzero DBMOD means unsaved changes.
        var modified = Convert.ToInt32(AcadApplication.GetSystemVariable("DBMOD")) != 0;
        return new
        {
            name = Document.Name,
            path = Document.Name,
            saved = !modified && Path.IsPathFullyQualified(Database.Filename),
            modified,
            handseed = Database.Handseed.ToString(),
        };
    }

    /// <summary>
    /// Lists every layer, sorted by name with the default string comparer, with its visibility and
    /// lock flags and color index.
    /// </summary>
    private object ListLayers(JsonElement a)
    {
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        var layers = ((LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead))
            .OrderBy(x => x.Name)
            .Select(x => new { name = x.Name, off = x.IsOff, frozen = x.IsFrozen, locked = x.IsLocked, color = x.Color.ColorIndex })
            .ToArray();
        tr.Commit();
        return new { layers };
    }

    /// <summary>
    /// Lists layout dictionary entries sorted by name, which include the Model layout; objectId
    /// holds the entry's handle text.
    /// </summary>
    private object ListLayouts(JsonElement a)
    {
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        var dictionary = (DBDictionary)tr.GetObject(Database.LayoutDictionaryId, OpenMode.ForRead);
        var entries = new List<(string Name, string Handle)>();
        foreach (DBDictionaryEntry entry in dictionary)
            entries.Add((entry.Key, entry.Value.Handle.ToString()));
        var layouts = entries.OrderBy(x => x.Name)
            .Select(x => new { name = x.Name, objectId = x.Handle })
            .ToArray();
        tr.Commit();
        return new { layouts };
    }

    /// <summary>
    /// Lists named block definitions, leaving out anonymous blocks and the blocks that hold model
    /// and paper space.
    /// </summary>
    private object ListBlocks(JsonElement a)
    {
        using var lockDoc = Document.LockDocument();
        using var tr = Database.TransactionManager.StartTransaction();
        var blocks = ((BlockTable)tr.GetObject(Database.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
            .Where(x => !x.IsAnonymous && !x.IsLayout)
            .OrderBy(x => x.Name)
            .Select(x => new { name = x.Name, objectId = x.ObjectId.Handle.ToString() })
            .ToArray();
        tr.Commit();
        return new { blocks };
    }

    /// <summary>
    /// Filters model-space entities by optional layer and window, then returns one page. Example:
    /// 250 matches with offset 200 and limit 100 give 50 items and hasMore false; offset 100 gives
    /// 100 items and hasMore true.
    /// </summary>
    private object QueryEntities(JsonElement args)
    {
        using var lockDoc = Document.LockDocument();
        var offset = args.TryGetProperty("offset", out var o) ? o.GetInt32() : 0;
        var limit = args.TryGetProperty("limit", out var l) ? l.GetInt32() : 100;
        using var tr = Database.TransactionManager.StartTransaction();
        // The full match list is built first so that total can be reported alongside the page.
        var matches = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Database), OpenMode.ForRead))
            .Cast<ObjectId>()
            .Where(id => !id.IsErased)
            .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead, false))
            .Where(e => !args.TryGetProperty("layer", out var layer) || e.Layer == layer.GetString())
            .Where(e => !args.TryGetProperty("window", out var window) || InWindow(e, Point(window[0]), Point(window[1])))
            .ToArray();
        var items = matches.Skip(offset).Take(limit).Select(EntitySummary).ToArray();
        tr.Commit();
        return new { items, offset, limit, total = matches.Length, hasMore = offset + limit < matches.Length };
    }

    private object GetEntity(JsonElement args)
    {
        using var lockDoc = Document.LockDocument();
        // Parses the handle as hexadecimal, the same as Id, but reports a lookup failure with its
        // own messages.
        var handle = new Handle(Convert.ToInt64(args.GetProperty("handle").GetString(), 16));
        if (!Database.TryGetObjectId(handle, out var id))
            throw new InvalidOperationException("Entity handle was not found.");
        if (id.IsErased)
            throw new InvalidOperationException("Entity not found (erased).");
        using var tr = Database.TransactionManager.StartTransaction();
        var summary = EntitySummary((Entity)tr.GetObject(id, OpenMode.ForRead, false));
        tr.Commit();
        return summary;
    }

    /// <summary>
    /// A window selection keeps an entity whose extents lie inside the window in X and Y; the corners may come in any
    /// order. An entity without extents is left out.
    /// </summary>
    private static bool InWindow(Entity e, Point3d a, Point3d b)
    {
        try
        {
            // Entities that cannot report extents throw an AutoCAD exception, and the catch below
            // then leaves them out. The comparisons are inclusive, so an entity touching the
            // window edge still counts.
            var bounds = e.GeometricExtents;
            return bounds.MinPoint.X >= Math.Min(a.X, b.X) && bounds.MaxPoint.X <= Math.Max(a.X, b.X)
                && bounds.MinPoint.Y >= Math.Min(a.Y, b.Y) && bounds.MaxPoint.Y <= Math.Max(a.Y, b.Y);
        }
        catch (AcException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the common reply for one entity. Exactly one of extents and extentsError is set, so
    /// an entity without extents is still reported rather than failing the whole request.
    /// </summary>
    private static object EntitySummary(Entity e)
    {
        object? extents = null;
        string? extentsError = null;
        try
        {
            var bounds = e.GeometricExtents;
            extents = new
            {
                extentMin = new[] { bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MinPoint.Z },
                extentMax = new[] { bounds.MaxPoint.X, bounds.MaxPoint.Y, bounds.MaxPoint.Z },
            };
        }
        catch (AcException ex)
        {
            extentsError = "extents unavailable: " + ex.Message;
        }
        return new
        {
            handle = e.Handle.ToString(),
            type = e.GetType().Name,
            layer = e.Layer,
            color = e.Color.ColorIndex,
            extents,
            extentsError,
        };
    }
}
