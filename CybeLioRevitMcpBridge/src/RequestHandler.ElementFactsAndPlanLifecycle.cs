/*
 * Turns Revit elements into metric facts (room relations, location, dimensions, wall constraints
 * and parameter values) and runs the plan lifecycle that changes the model: create, validate,
 * request approval, dry run, apply, and checkpoint. A plan is kept in the shared plans map
 * together with a hash of its operations and the model revision it was made against. Dry run and
 * apply both refuse to run once that revision has moved. Dry run executes inside a transaction
 * group that its finally block rolls back. Apply commits for real and stores a checkpoint and an
 * applied record under both the transaction id and the idempotency key. The static
 * armedChangeCapture field is set only around a commit and is reset in a finally block, so no
 * later transaction feeds a stale capture.
 */
using System.Globalization;

using System.Security.Cryptography;

using System.Text.Json;

using System.Text.Json.Nodes;

using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Architecture;

using Autodesk.Revit.DB.Structure;

using Autodesk.Revit.UI;



namespace CybeLio.RevitMcpBridge;



internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// Rooms an opening connects, the room an instance stands in, or the rooms on either

    /// side of a wall. Null when Revit reports none.

    private static object? RoomRelations(Document document, Element element)

    {

        // Case order matters. A family instance that has a from or to room reports that pair, even
        // if it also has a Room. Only other instances fall through to the single-room case.
        switch (element)
        {
            case FamilyInstance opening when opening.FromRoom is not null || opening.ToRoom is not null:
                return new
                {
                    from = RoomRef(opening.FromRoom),
                    to = RoomRef(opening.ToRoom),
                };
            case FamilyInstance { Room: not null } room:
                return new
                {
                    room = RoomRef(room.Room),
                };
            // Walls have no room property, so rooms are found by probing a point on each side of
            // the wall's midpoint.
            case Wall wall when wall.Location is LocationCurve { Curve: { } curve }:
                // Parameter 0.5 is normalized, so this is half-way along the curve by parameter.
                // On an arc this is also the middle of the arc.
                XYZ middle = curve.Evaluate(0.5, true);
                XYZ direction = curve.ComputeDerivatives(0.5, true).BasisX;
                // A degenerate tangent has no usable side direction, so the wall gets no room
                // relation instead of probing the wrong points.
                if (direction.GetLength() < 1e-9)
                {
                    return null;
                }
                direction = direction.Normalize();
                // The tangent is rotated 90° counter-clockwise in plan. Points along +side are to
                // the left of the curve direction, and points along −side are to the right.
                XYZ side = new(-direction.Y, direction.X, 0);
                // Internal units are feet. For example, a wall 0.8 ft thick gives a reach of 0.4 +
                // 0.5 = 0.9 ft, just clear of each face.
                double reach = wall.Width / 2 + 0.5;
                // The probe is raised 1 ft above the curve's elevation so that it sits inside the
                // room volume rather than on its bottom boundary.
                Room? left = document.GetRoomAtPoint(new XYZ(middle.X + side.X * reach, middle.Y + side.Y * reach, middle.Z + 1));
                Room? right = document.GetRoomAtPoint(new XYZ(middle.X - side.X * reach, middle.Y - side.Y * reach, middle.Z + 1));
                return left is not null || right is not null
                    ? new
                    {
                        left = RoomRef(left),
                        right = RoomRef(right),
                    }
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Reports the element's placement in metres. A point placement gives its position and
    /// rotation; a curve placement gives its curve type name, end points and length. Elements with
    /// any other kind of location, or none, return null.
    /// </summary>
    private static object? MetricLocation(Element element)

    {

        return element.Location switch
        {
            LocationPoint point => new
            {
                type = "point",
                point = PointToMetres(point.Point),
                rotationDegrees = PointRotation(point),
            },
            LocationCurve lineLocation when lineLocation.Curve is { } curve => new
            {
                type = "curve",
                curveType = curve.GetType().Name,
                start = PointToMetres(curve.GetEndPoint(0)),
                end = PointToMetres(curve.GetEndPoint(1)),
                lengthM = FeetToMetres(curve.Length),
            },
            _ => null,
        };

    }

    /// <summary>
    /// Returns the rotation in degrees, or null when Revit throws because this placement has no
    /// rotation.
    /// </summary>
    private static double? PointRotation(LocationPoint point)
    {
        try
        {
            return Degrees(point.Rotation);
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // Some point placements do not have a rotation parameter.
            return null;
        }
    }

    /// Element dimensions in metres (area m², volume m³) from the parameters this element

    /// kind is usually read by. Null for other kinds.

    private static Dictionary<string, double>? Dimensions(Element element, ElementType? elementType)

    {

        // The keys are suffixed by unit where it is not plain metres (areaM2, volumeM3). The
        // values are rounded to 6 decimals when they are areas or volumes.
        Dictionary<string, double> values = new(StringComparer.Ordinal);

        // Room must come before SpatialElement. A Room matches both cases, and only the first
        // matching case runs, so this ordering gives rooms their extra volume and height fields.
        switch (element)
        {
            case Wall wall:
                AddLengthParameter("length", BuiltInParameter.CURVE_ELEM_LENGTH);
                AddLengthParameter("height", BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                // The thickness comes from the wall's width property rather than a parameter, so
                // every wall reports it.
                values["thickness"] = FeetToMetres(wall.Width);
                break;
            case Floor:
                AddLengthParameter("thickness", BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                break;
            case RoofBase:
                AddLengthParameter("thickness", BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM);
                break;
            case Room room:
                values["areaM2"] = Math.Round(room.Area * SquareMetresPerSquareFoot, 6);
                values["perimeter"] = FeetToMetres(room.Perimeter);
                values["volumeM3"] = Math.Round(room.Volume * CubicMetresPerCubicFoot, 6);
                values["unboundedHeight"] = FeetToMetres(room.UnboundedHeight);
                break;
            case SpatialElement spatial:
                values["areaM2"] = Math.Round(spatial.Area * SquareMetresPerSquareFoot, 6);
                values["perimeter"] = FeetToMetres(spatial.Perimeter);
                break;
            // For doors and windows, any of these three parameters that the instance or its type
            // lacks is simply left out.
            case FamilyInstance:
                AddLengthParameter("width", BuiltInParameter.FAMILY_WIDTH_PARAM);
                AddLengthParameter("height", BuiltInParameter.FAMILY_HEIGHT_PARAM);
                AddLengthParameter("sillHeight", BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                break;
        }

        // These run for every element, not only the kinds above. If the host-computed area or
        // volume is present, it overwrites an areaM2 or volumeM3 set above. So an element of any
        // kind returns non-null when it has these values.
        AddAreaParameter("areaM2", BuiltInParameter.HOST_AREA_COMPUTED);
        AddCubicMetresValue("volumeM3", BuiltInParameter.HOST_VOLUME_COMPUTED);
        // An empty map becomes null, so the caller can omit the field entirely.
        return values.Count == 0 ? null : values;

        void AddLengthParameter(string key, BuiltInParameter id)
        {
            // The instance's own parameter wins. The type is consulted only when the instance has
            // no parameter with this id.
            Parameter? parameter = element.get_Parameter(id) ?? elementType?.get_Parameter(id);
            // Unset parameters and parameters of another storage type are skipped silently rather
            // than reported as zero.
            if (parameter is { HasValue: true, StorageType: StorageType.Double })
            {
                values[key] = FeetToMetres(parameter.AsDouble());
            }
        }

        void AddAreaParameter(string key, BuiltInParameter id)
        {
            Parameter? parameter = element.get_Parameter(id) ?? elementType?.get_Parameter(id);
            if (parameter is { HasValue: true, StorageType: StorageType.Double })
            {
                values[key] = Math.Round(parameter.AsDouble() * SquareMetresPerSquareFoot, 6);
            }
        }

        void AddCubicMetresValue(string key, BuiltInParameter id)
        {
            Parameter? parameter = element.get_Parameter(id) ?? elementType?.get_Parameter(id);
            if (parameter is { HasValue: true, StorageType: StorageType.Double })
            {
                values[key] = Math.Round(parameter.AsDouble() * CubicMetresPerCubicFoot, 6);
            }
        }

    }

    /// Walls also carry constraint ids (level/offset) that are needed to lower a wall

    /// without reading Revit parameter names this bridge cannot reference directly.

    private static object? WallConstraints(Document document, Element element)
    {
        // Only walls have these constraints; every other element returns null.
        if (element is not Wall wall)
        {
            return null;
        }

        double? Offset(BuiltInParameter id)
        {
            Parameter? parameter = wall.get_Parameter(id);
            // A missing or unset offset gives null, not 0, so "no offset known" stays distinct
            // from a zero offset.
            return parameter is { HasValue: true } ? FeetToMetres(parameter.AsDouble()) : null;
        }

        return new
        {
            baseLevel = LevelRef(document, wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId()),
            baseOffsetM = Offset(BuiltInParameter.WALL_BASE_OFFSET),
            topLevel = LevelRef(document, wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()),
            topOffsetM = Offset(BuiltInParameter.WALL_TOP_OFFSET),
            structuralUsage = wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsValueString(),
            flipped = wall.Flipped,
        };
    }

    /// <summary>
    /// Works in two modes. With requested names, it looks up each name exactly and lists the ones
    /// not found. With no names, it lists every valued parameter up to SemanticParameterLimit and
    /// flags the result as incomplete when more remain.
    /// </summary>
    private static ParameterValues ParameterMap(Element element, IReadOnlyList<string> names)

    {
        Dictionary<string, string?> values = new(StringComparer.Ordinal);
        if (names.Count > 0)
        {
            foreach (string name in names)
            {
                // LookupParameter matches the name exactly. A name repeated in the list simply
                // overwrites the same key.
                if (element.LookupParameter(name) is { } parameter)
                {
                    values[name] = ParameterDisplay(parameter);
                }
            }
            // Requested lookups are never marked incomplete. Names absent from the element are
            // returned as the missing list, in the order they were asked for.
            return new ParameterValues(values, names.Where(name => !values.ContainsKey(name)).ToArray(), false);
        }

        bool incomplete = false;
        // Sorting case-insensitively by name makes the listing, and which entries get cut at the
        // limit, the same on every call for the same element.
        foreach (Parameter parameter in element.Parameters.Cast<Parameter>()
            .Where(parameter => parameter.HasValue && parameter.Definition is not null)
            .OrderBy(parameter => parameter.Definition.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Several parameters can share a display name, and only the first in sorted order is
            // kept. Because this check runs before the limit check, a duplicate alone never marks
            // the result incomplete.
            if (values.ContainsKey(parameter.Definition!.Name))
            {
                continue;
            }
            // The flag is set only when a further distinct name would have been added. For
            // example, with a limit of 50 and exactly 50 distinct names, the result is complete.
            if (values.Count >= SemanticParameterLimit)
            {
                incomplete = true;
                break;
            }
            values[parameter.Definition.Name] = ParameterDisplay(parameter);
        }
        return new ParameterValues(values, [], incomplete);
    }

    /// <summary>
    /// Prefers Revit's formatted value string, which carries the document's units. Raw values are
    /// formatted with the invariant culture only when no value string exists.
    /// </summary>
    private static string? ParameterDisplay(Parameter parameter)
    {
        return parameter.StorageType switch
        {
            StorageType.String => parameter.AsString(),
            StorageType.Integer => parameter.AsValueString() ?? parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
            StorageType.Double => parameter.AsValueString() ?? parameter.AsDouble().ToString(CultureInfo.InvariantCulture),
            StorageType.ElementId => parameter.AsElementId() == ElementId.InvalidElementId
                ? null
                : parameter.AsValueString() ?? parameter.AsElementId().Value.ToString(CultureInfo.InvariantCulture),
            _ => null,
        };
    }

    /// <summary>
    /// Checkpoint file copies live under the user's local application data folder.
    /// </summary>
    private static string CheckpointRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeLio", "revit-checkpoints");

    /// <summary>
    /// Eight random bytes become 16 lowercase hex characters, for example "plan-" followed by 16
    /// hex digits.
    /// </summary>
    private static string NewId(string prefix)
        => prefix + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>
    /// The error code is carried as the message prefix, "CODE: message", for callers to split.
    /// </summary>
    private static InvalidOperationException Fail(string code, string message) => new($"{code}: {message}");

    /// <summary>
    /// Stores a plan with its hash, base revision and risk: S3 when it deletes, S2 when it
    /// touches more than <see cref="BulkThreshold"/> elements, otherwise S1.
    /// </summary>

    private static object PlanCreate(Document document, JsonElement args)

    {

        // Expired plans are pruned on every create, before the new plan is added. Plans older than
        // PlanLifetime are dropped whatever their status.
        foreach (string expired in plans.Values.Where(plan => DateTime.UtcNow - plan.CreatedUtc > PlanLifetime)

            .Select(plan => plan.Id).ToArray())

        {

            plans.Remove(expired);

        }



        // Missing, non-array, empty or oversized operations all fail with the same message.
        if (!args.TryGetProperty("operations", out JsonElement operationsJson) || operationsJson.ValueKind != JsonValueKind.Array
            || operationsJson.GetArrayLength() is < 1 or > PlanOperationLimit)
        {
            throw Fail("INVALID_INPUT", $"operations must contain 1 to {PlanOperationLimit} operations.");
        }
        // Each operation is cloned so that it stays valid after the request's JSON document is
        // disposed. The stored plan keeps these copies.
        JsonElement[] operations = operationsJson.EnumerateArray().Select(operation => operation.Clone()).ToArray();


        SortedSet<long> targetIds = new();

        int creationCount = 0;

        bool hasDeletion = false;

        for (int index = 0; index < operations.Length; index++)

        {

            JsonElement operation = operations[index];

            string name = OpName(operation, index);

            // Creation operations add nothing to the target set. They are counted separately
            // because their elements do not exist yet.
            if (name.StartsWith("create_", StringComparison.Ordinal) || name == "place_instance")

            {

                creationCount++;

            }

            else

            {

                foreach (long id in OpTargets(operation, index))

                {

                    // The sorted set removes duplicates. Two operations on the same element count
                    // as one target against PlanTargetLimit and the bulk threshold.
                    targetIds.Add(id);

                }

            }

            hasDeletion |= name == "delete";

        }

        if (targetIds.Count > PlanTargetLimit)
        {
            throw Fail("INVALID_INPUT", $"A plan may touch at most {PlanTargetLimit} existing elements.");
        }

        // Deletion outranks size: any delete is S3. Otherwise, for example, 15 targets and 10
        // creations exceed the threshold of 20 (BulkThreshold) and give S2.
        string risk = hasDeletion ? "S3"
            : targetIds.Count + creationCount > BulkThreshold ? "S2"
            : "S1";

        // The hash is taken over a canonical form of the raw operations text. Apply later compares
        // it, so approval stays bound to exactly these operations.
        PlanRecord plan = new()
        {
            Id = NewId("plan"),
            Hash = Sha256Hex(Canonical(JsonNode.Parse(operationsJson.GetRawText()))),
            DocumentKey = DocumentKey(document),
            BaseRevision = ModelRevisionId(document),
            Operations = operations,
            Risk = risk,
            TargetIds = targetIds.ToArray(),
            CreationCount = creationCount,
            CreatedUtc = DateTime.UtcNow,
        };
        List<string> validationErrors = ValidatePlan(document, plan);
        // An invalid plan is still stored and returned with its errors. Dry run and apply will
        // reject it until a new plan is made.
        plan.Status = validationErrors.Count == 0 ? "created" : "invalid";
        plans[plan.Id] = plan;
        return PlanSummary(document, plan, validationErrors);
    }



    private static object PlanValidate(Document document, JsonElement args)

    {

        PlanRecord plan = LoadPlan(document, args);

        List<string> errors = ValidatePlan(document, plan);
        // A revision change is reported as an error, but the plan itself is not rebuilt; the
        // caller must create a new one.
        if (ModelRevisionId(document) != plan.BaseRevision)
            errors.Add($"STALE_MODEL_REVISION: the model changed since the plan was made ({plan.BaseRevision} -> {ModelRevisionId(document)}); create a new plan.");

        // Only created and dry_run_passed plans are downgraded. Applied and dry_run_failed plans
        // keep their status even when errors are found.
        if (errors.Count > 0 && plan.Status is "created" or "dry_run_passed")

        {

            plan.Status = "invalid";

        }

        return PlanSummary(document, plan, errors);

    }



    /// <summary>
    /// Read-only: it reports what an approval would cover and the exact apply arguments, and leaves
    /// the plan's status unchanged.
    /// </summary>
    private static object PlanRequestApproval(Document document, JsonElement args)

    {

        PlanRecord plan = LoadPlan(document, args);

        return new

        {

            contractVersion = BridgeContractVersion,

            planId = plan.Id,

            planHash = plan.Hash,

            status = plan.Status,

            risk = plan.Risk,

            requiredPermission = RiskPermission(plan.Risk),

            baseRevision = plan.BaseRevision,

            operations = plan.Operations.Select(DescribeOperation).ToArray(),

            canCommit = plan.Status == "dry_run_passed",

            nextStep = $"Call revit_transaction_apply with planId, planHash, expectedRevision = {plan.BaseRevision}, a new idempotencyKey and approvedRisk = {plan.Risk}. AI Forum asks a person to approve that call at risk {plan.Risk}; S2 and S3 always need a person.",

            dryRun = plan.DryRun,

        };

    }



    /// <summary>
    /// Runs the plan for real inside a transaction group that is then rolled back. The result
    /// records whether Revit would keep the change, the warnings, the diff, and optional before and
    /// after images.
    /// </summary>
    private static object PlanDryRun(Document document, JsonElement args)

    {

        PlanRecord plan = LoadPlan(document, args);

        // A stale model is refused before anything runs. The dry-run result is only meaningful
        // against the revision that apply will later require.
        RequireRevision(document, plan.BaseRevision, "the plan");

        List<string> validationErrors = ValidatePlan(document, plan);

        if (validationErrors.Count > 0)

        {

            plan.Status = "invalid";

            // At most 10 errors are joined into the message to keep it bounded.
            throw Fail("INVALID_INPUT", "The plan does not validate: " + string.Join(" | ", validationErrors.Take(10)));

        }


        SortedSet<string> warnings = new(StringComparer.Ordinal);

        // An optional captureViewId names the view captured before and after the dry run.
        View? captureView = args.TryGetProperty("captureViewId", out JsonElement captureViewIdJson)
            && captureViewIdJson.ValueKind != JsonValueKind.Null
                ? ResolveCaptureView(document, JsonSerializer.SerializeToElement(
                    new { viewId = captureViewIdJson.GetInt64() }))
                : null;

        // For example, a requested 8000 becomes 4096 and 100 becomes 256. An absent value or one
        // that is not an int32 gives 1600.
        int pixelSize = args.TryGetProperty("pixelSize", out JsonElement pixelSizeJson)
            && pixelSizeJson.ValueKind == JsonValueKind.Number && pixelSizeJson.TryGetInt32(out int requestedPixelSize)
                ? Math.Clamp(requestedPixelSize, 256, 4096) : 1600;

        // Cropping is on unless cropToPlan is explicitly false. A null or any other value keeps it
        // on.
        bool cropToPlan = !args.TryGetProperty("cropToPlan", out JsonElement cropJson) || cropJson.ValueKind is not JsonValueKind.False;

        CaptureCrop? crop = captureView is not null && cropToPlan
            ? PlanCrop(document, plan, captureView, warnings)
            : null;

        // The before image and the target snapshot are taken outside the group, against the
        // unchanged model.
        CaptureResult? before = captureView is null ? null : CaptureCore(document, captureView, pixelSize,
            crop, null, warnings);

        Dictionary<long, JsonObject> beforeState = Snapshot(document, plan.TargetIds);

        // The document's change count is saved here and restored in the finally block, so the
        // rolled-back dry run leaves the counter as it was.
        long beforeChangeCount = ChangeCount(document);

        ChangeCapture archive = new();

        List<string> revitWarnings = [];

        string? failure = null;

        Execution? dryExecution = null;

        object? diff = null;

        CaptureResult? after = null;

        // The group lets the inner transaction commit, so Revit runs its full regeneration and
        // failure handling, while the rollback of the whole group still discards the change.
        using (TransactionGroup evaluation = new(document, "AI Forum MCP: dry run " + plan.Id))
        {

            evaluation.Start();

            try

            {

                using (Transaction dryRun = new(document, "AI Forum MCP: dry run " + plan.Id))

                {

                    StartCapturingFailures(dryRun);

                    // No inverse list is passed: a dry run is never restored, so it needs no undo
                    // record.
                    dryExecution = Execute(document, plan, null);

                    // The change capture and dialog suppression are armed only after Execute and
                    // only around Commit, so they see just the commit's changes.
                    armedChangeCapture = archive;
                    suppressWarningDialogs = true;
                    TransactionStatus outcome;
                    try
                    {
                        outcome = dryRun.Commit();
                    }
                    finally
                    {
                        // The capture and warning suppression are short-lived by construction:
                        // nothing after this commit may keep either armed.
                        armedChangeCapture = null;
                        suppressWarningDialogs = false;
                        revitWarnings.AddRange(capturedFailures ?? []);
                        capturedFailures = null;
                    }
                    if (outcome != TransactionStatus.Committed)
                    {
                        failure = $"Revit would not keep this change ({outcome}).";
                    }
                    else
                    {
                        // The diff and the after image are taken while the committed change is
                        // still in the model, before the group is rolled back.
                        diff = BuildDiff(document, beforeState, archive, dryExecution);
                        if (captureView is not null)
                        {
                            after = CaptureCore(document, captureView, pixelSize, crop, null, warnings);
                        }
                    }

                }

            }

            catch (Exception execution) when (execution is InvalidOperationException or ArgumentException or Autodesk.Revit.Exceptions.ApplicationException)

            {

                // Only these exception types become a failed dry run. Any other exception
                // propagates after the finally block has rolled back.
                failure = execution.Message;

            }

            finally

            {

                if (evaluation.GetStatus() == TransactionStatus.Started)

                {

                    // The group is never committed here, so once it is started this always undoes
                    // the dry run.
                    evaluation.RollBack();

                }

                // Thrown exceptions skip the normal end-of-dry-run clear above; never let
                // stale entries keep swallowing unrelated warning dialogues afterwards.
                capturedFailures = null;

                RestoreChangeCount(document, beforeChangeCount);
            }

        }



        bool valid = failure is null;

        plan.Status = valid ? "dry_run_passed" : "dry_run_failed";

        // The baseRevision stored here is read after the rollback, so it shows the revision the
        // dry run left behind.
        plan.DryRun = new

        {

            valid,

            reason = failure,

            warnings = revitWarnings.Take(20).ToArray(),

            baseRevision = ModelRevisionId(document),

            createdElementIds = dryExecution?.Created.ToArray() ?? Array.Empty<long>(),

            diff,

            beforeCaptureId = before?.Record.CaptureId,

            afterCaptureId = after?.Record.CaptureId,

        };

        var response = new
        {
            contractVersion = BridgeContractVersion,
            units = "m",
            planId = plan.Id,
            planHash = plan.Hash,
            status = plan.Status,
            risk = plan.Risk,
            requiredPermission = RiskPermission(plan.Risk),
            baseRevision = plan.BaseRevision,
            revisionUnchanged = ModelRevisionId(document) == plan.BaseRevision,
            dryRun = plan.DryRun,
            approval = new
            {
                required = true,
                risk = plan.Risk,
                approveAtRisk = plan.Risk,
            },
            note = "Created ids in a dry run are temporary: Revit rolled the change back; apply creates new ids.",
            captureWarnings = warnings.ToArray(),
        };

        // The images are compared only when both captures exist. Otherwise the plain response is
        // returned.
        if (before is null || after is null)
        {
            return response;
        }

        ImageToolResult comparison = CompareCaptures(
            (before.Record, Path.Combine(CaptureRoot, before.Record.CaptureId)),
            (after.Record, Path.Combine(CaptureRoot, after.Record.CaptureId)));
        return new ImageToolResult(new { result = response, comparison = comparison.Metadata }, comparison.Png);
    }

    /// <summary>
    /// Applies a dry-run-passed plan once per idempotency key. The gates, in order, are: key
    /// format, replay, hash, status, expected revision, current revision, risk level, document
    /// writability, and revalidation. The change is committed only after all of them pass.
    /// </summary>
    private static object TransactionApply(Document document, JsonElement args)
    {
        string idempotencyKey = args.TryGetProperty("idempotencyKey", out JsonElement keyJson)
            && keyJson.ValueKind == JsonValueKind.String ? keyJson.GetString()! : "";
        if (!IdempotencyKeyPattern.IsMatch(idempotencyKey))
        {
            throw Fail("INVALID_INPUT", "idempotencyKey must be 8-100 characters of letters, digits and . _ : -");
        }

        string planId = args.TryGetProperty("planId", out JsonElement planIdJson)
            && planIdJson.ValueKind == JsonValueKind.String ? planIdJson.GetString()! : "";

        // A replay is checked before the plan is loaded. A repeated key returns the stored result
        // even after the plan has been applied or pruned.
        if (appliedByIdempotencyKey.TryGetValue(idempotencyKey, out AppliedRecord? applied))
        {
            if (applied.PlanId != planId)
            {
                throw Fail("INVALID_INPUT", $"idempotencyKey {idempotencyKey} was already used for {applied.PlanId}.");
            }
            return new
            {
                replayed = true,
                note = "This idempotency key was applied before; nothing was changed now.",
                result = applied.Result,
            };
        }

        PlanRecord plan = LoadPlan(document, args);

        string? planHash = args.TryGetProperty("planHash", out JsonElement hashJson)
            && hashJson.ValueKind == JsonValueKind.String ? hashJson.GetString() : null;
        if (planHash != plan.Hash)
        {
            throw Fail("INVALID_INPUT", "planHash does not match the plan; approve and apply exactly the plan that was dry-run.");
        }

        // Only dry_run_passed plans may be applied. Applying sets the status to applied, so a
        // second apply with a fresh key fails here.
        if (plan.Status != "dry_run_passed")
        {
            throw Fail("INVALID_INPUT", "The plan is " + plan.Status + "; run revit_plan_dry_run and apply only after it passes.");
        }

        string? expectedRevision = args.TryGetProperty("expectedRevision", out JsonElement revisionJson)
            && revisionJson.ValueKind == JsonValueKind.String ? revisionJson.GetString() : null;
        if (expectedRevision != plan.BaseRevision)
        {
            throw Fail("INVALID_INPUT", "expectedRevision must be the plan's base revision " + plan.BaseRevision + ".");
        }

        RequireRevision(document, plan.BaseRevision, "the dry run");

        string? approvedRisk = args.TryGetProperty("approvedRisk", out JsonElement riskJson)
            && riskJson.ValueKind == JsonValueKind.String ? riskJson.GetString() : null;
        if (approvedRisk is not ("S1" or "S2" or "S3"))
        {
            throw Fail("INVALID_INPUT", "approvedRisk must be S1, S2 or S3.");
        }

        // Ordinal order gives S1 < S2 < S3. For example, an approval at S2 for an S3 plan compares
        // negative and is denied, while S3 approves any plan.
        if (string.CompareOrdinal(approvedRisk, plan.Risk) < 0)
        {
            throw Fail("PERMISSION_DENIED", $"approvedRisk {approvedRisk} is below this plan's risk {plan.Risk}; ask for approval at {plan.Risk}.");
        }

        if (document.IsWorkshared)
        {
            throw Fail("PERMISSION_DENIED", "Workshared models are read-only for AI Forum until Phase 5 (decision D8).");
        }

        if (document.IsReadOnly)
        {
            throw Fail("ELEMENT_LOCKED", "The document is read-only.");
        }

        // The plan is revalidated against the current model, because elements can change between
        // the dry run and apply.
        List<string> validationErrors = ValidatePlan(document, plan);
        if (validationErrors.Count > 0)
        {
            throw Fail("INVALID_INPUT", "The plan no longer validates: " + string.Join(" | ", validationErrors.Take(10)));
        }

        string checkpointId = NewId("chk");
        string? fileCopy = null;
        // Only bulk or deleting plans pay for a copy of the saved file. It is made before the
        // transaction, so it reflects the saved model from before this apply.
        if (plan.Risk is "S2" or "S3")
        {
            fileCopy = CopySavedModel(document, checkpointId);
        }

        Dictionary<long, JsonObject> beforeState = Snapshot(document, plan.TargetIds);
        List<JsonObject> inverse = [];
        ChangeCapture changes = new();
        List<string> commitWarnings = [];
        Execution execution;

        using (Transaction apply = new(document, "AI Forum MCP: apply " + plan.Id))
        {
            StartCapturingFailures(apply);
            try
            {
                // Here Execute also fills the inverse list that checkpoint restore uses.
                execution = Execute(document, plan, inverse);
            }
            catch
            {
                // On any failure during execution, the open transaction is rolled back and the
                // failure capture is cleared before the exception is rethrown unchanged.
                if (apply.GetStatus() == TransactionStatus.Started)
                {
                    apply.RollBack();
                }
                capturedFailures = null;
                throw;
            }

            // The change capture is armed only around the commit so that the diff sees exactly
            // this transaction's changes.
            armedChangeCapture = changes;
            try
            {
                CommitOrExplain(apply, commitWarnings);
            }
            finally
            {
                armedChangeCapture = null;
            }
        }

        string revisionAfterApply = ModelRevisionId(document);
        object diff = BuildDiff(document, beforeState, changes, execution);
        string transactionId = NewId("txn");
        // Deletions cannot be inverted, so any delete operation leaves the checkpoint able to
        // restore only from its file copy.
        bool inverseComplete = !plan.Operations.Any(operation => OpName(operation, 0) == "delete");

        checkpoints[checkpointId] = new CheckpointRecord
        {
            Id = checkpointId, DocumentKey = plan.DocumentKey, TransactionId = transactionId,
            RevisionAfterApply = revisionAfterApply, Inverse = inverse, InverseComplete = inverseComplete, FileCopy = fileCopy,
        };
        // The plan is marked applied after the checkpoint is stored, and before verification, so a
        // failed verification still counts as applied.
        plan.Status = "applied";

        // Verification checks that each element reported as created can still be found after the
        // commit.
        long[] missingCreated = execution.Created.Where(id => document.GetElement(new ElementId(id)) is null).ToArray();

        var result = new
        {
            contractVersion = BridgeContractVersion,
            units = "m",
            transactionId,
            status = missingCreated.Length == 0 ? "committed_and_verified" : "committed_verification_failed",
            planId = plan.Id,
            planHash = plan.Hash,
            risk = plan.Risk,
            approvedRisk,
            baseRevision = plan.BaseRevision,
            revision = revisionAfterApply,
            createdElementIds = execution.Created.ToArray(),
            diff,
            verification = new
            {
                passed = missingCreated.Length == 0,
                missingCreatedElementIds = missingCreated,
                warnings = commitWarnings.Take(20).ToArray(),
            },
            checkpoint = new
            {
                checkpointId,
                inverseComplete,
                inverseOperationCount = inverse.Count,
                fileCopy,
                restore = inverseComplete
                    ? "revit_checkpoint_restore undoes this apply as a new revision while nothing else changed the model."
                    : "Deletions cannot be undone through the Revit API; the checkpoint is the saved file copy.",
            },
        };

        AppliedRecord record = new()
        {
            TransactionId = transactionId, PlanId = plan.Id, IdempotencyKey = idempotencyKey,
            DocumentKey = plan.DocumentKey, Result = result,
        };
        // The record is stored under both the transaction id and the idempotency key. A repeated
        // key then replays this result instead of applying again.
        appliedTransactions[transactionId] = record;
        appliedByIdempotencyKey[idempotencyKey] = record;
        return result;
    }

    /// <summary>
    /// Makes a checkpoint that holds only a copy of the saved model file. It has no inverse
    /// operations and no transaction, so it can never be restored by undo.
    /// </summary>
    private static object CheckpointCreate(Document document, JsonElement args)
    {
        string id = NewId("chk");
        string? copy = CopySavedModel(document, id);
        CheckpointRecord checkpoint = new()
        {
            Id = id, DocumentKey = DocumentKey(document), TransactionId = "",
            RevisionAfterApply = ModelRevisionId(document), Inverse = [], InverseComplete = false, FileCopy = copy,
        };
        checkpoints[id] = checkpoint;
        return new
        {
            contractVersion = BridgeContractVersion, checkpointId = id, expectedRevision = ModelRevisionId(document),
            fileCopy = copy,
            note = "A copy of the saved model file. Restoring it means opening the copy in Revit; the bridge does not replace the open model.",
        };
    }

}
