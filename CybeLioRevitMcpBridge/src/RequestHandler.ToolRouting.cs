/*
 * Answers MCP requests against the open Revit document. ReadResource turns a resource URI into a
 * single-item contents payload whose text is a JSON string. CallTool maps an exact tool name to
 * the handler that does the work. ListedTools builds the deduplicated tool list sent to clients
 * and adds a units note to tools whose schemas take numbers or arrays. StartCapturingFailures and
 * CommitOrExplain bracket one transaction as a pair and share the static capturedFailures list:
 * the first sets it up, and the second reads it and resets it to null. An unknown resource URI or
 * tool name throws InvalidOperationException instead of returning an error object.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    private static object ReadResource(Document document, string uri) => new
    {
        contents = new[] { new
        {
            // Anonymous-type shorthand gives this property the name "uri" and echoes the requested
            // URI back, so the single contents entry can be matched to its request.
            uri,
            mimeType = "application/json",
            text = JsonSerializer.Serialize(uri switch
            {
                "revit://capabilities" => GetCapabilities(document),
                "revit://setup" => new
                {
                    host = "revit",
                    name = "AI Forum native Revit MCP bridge",
                    supportedRevitMajors = new[] { "2025", "2026", "2027" },
                    transport = "http-loopback",
                    bindAddress = "127.0.0.1",
                    port = "AI_FORUM_REVIT_MCP_PORT_{revitMajor} when set, otherwise 18182 + (revitMajor - 2025)",
                    endpoint = "http://127.0.0.1:{port}/mcp",
                    tokenFile = "%LOCALAPPDATA%\\CybeLio\\revit-mcp-token-{revitMajor}.txt",
                    bearerToken = "Bearer token from the matching local token file; never send the token to a remote host.",
                    nextSteps = "Install the matching AI Forum add-in, start the same Revit major version with a model open, then discover tools and resources.",
                    verification = "A compile/reference match is not runtime proof; use the bundled smoke-test-revit-mcp.ps1 against the running Revit instance.",
                    safeguards = new[] { "loopback-only", "origin-allowlist", "bounded-request-body", "human-approval-for-mutations", "transaction-preview-and-rollback" }
                },
                "revit://workflow/plan-documentation" => new
                {
                    intent = "plan-documentation",
                    readFirst = new[] { "revit_get_project", "revit_get_design_readiness", "revit_get_elements_details", "revit_list_levels", "revit_list_views", "revit_list_view_family_types", "revit_list_area_schemes", "revit_list_wall_types", "revit_list_building_types", "revit_list_family_types", "revit_list_mep_types", "revit_list_mep_connectors", "revit_list_rebar_types", "revit_validate_model", "revit_design_qa", "revit_check_bounding_box_clashes" },
                    previewFirst = new[] { "revit_preview_mutation" },
                    approvalRequired = new[] { "revit_create_plan_view", "revit_create_area_plan_view", "revit_create_section_view", "revit_create_elevation_view", "revit_create_3d_view", "revit_create_detail_view", "revit_create_callout_view", "revit_create_reference_callout", "revit_create_reference_section", "revit_create_levels", "revit_create_grids", "revit_create_reference_planes", "revit_create_model_curves", "revit_create_walls", "revit_create_arc_walls", "revit_create_spline_walls", "revit_create_wall_opening", "revit_create_host_opening", "revit_create_floor", "revit_create_floors", "revit_create_curved_floors", "revit_create_ceiling", "revit_create_ceilings", "revit_create_curved_ceilings", "revit_create_roof", "revit_create_roofs", "revit_create_curved_roofs", "revit_create_typed_floor", "revit_create_typed_ceiling", "revit_create_typed_roof", "revit_create_straight_stair", "revit_place_structural_members", "revit_place_structural_columns", "revit_create_room_boundary_lines", "revit_create_space_boundary_lines", "revit_create_area_boundary_lines", "revit_create_room", "revit_create_rooms", "revit_create_space", "revit_create_spaces", "revit_create_area", "revit_create_areas", "revit_create_pipe", "revit_create_duct", "revit_create_pipe_route", "revit_create_duct_route", "revit_create_mep_fitting", "revit_connect_mep_connectors", "revit_create_conduit", "revit_create_cable_tray", "revit_create_conduit_route", "revit_create_cable_tray_route", "revit_place_hosted_family_instance", "revit_place_hosted_family_instances", "revit_set_parameters", "revit_create_sheet", "revit_place_viewport", "revit_create_grid_dimension", "revit_tag_element", "revit_export_views_pdf", "revit_export_ifc" },
                    evidenceFirst = new[] { "revit_get_model_summary" },
                    writebackRequired = new[] { "revit_set_parameters" },
                    validationCreateOptIn = new { readFirst = new[] { "revit_list_rebar_types" }, approvalRequired = new[] { "revit_create_freeform_rebar" }, explicitIntent = true },
                    alreadyApprovedAdhocOnly = new[] { "revit_export_view_dwg" },
                    disabledFilesystemUnlessApproved = new[] { "revit_import_dwg" },
                    nextSteps = "Read and preview first; request approval before mutations; verify with warnings, clashes, document diff and export."
                },
                "revit://workflow/organic-form" => new
                {
                    intent = "organic-form",
                    disabledByDefault = new[] { "revit_create_nurbs_solid" },
                    readFirst = new[] { "revit_get_capabilities", "revit_get_design_readiness", "revit_preview_mesh", "revit_get_geometry_summary", "revit_get_element_mesh", "revit_list_materials", "revit_list_adaptive_family_types", "revit_check_solid_clashes", "revit_validate_model" },
                    previewFirst = new[] { "revit_preview_mutation" },
                    approvalRequired = new[] { "revit_create_mesh", "revit_create_brep_solid", "revit_create_nurbs_surface", "revit_create_solid_extrusion", "revit_create_blend_solid", "revit_create_swept_solid", "revit_create_spline_swept_solid", "revit_create_swept_blend_solid", "revit_create_loft_solid", "revit_create_revolved_solid", "revit_boolean_solid_operation", "revit_create_arc_walls", "revit_create_spline_walls", "revit_create_curved_floors", "revit_create_curved_ceilings", "revit_create_curved_roofs", "revit_place_adaptive_components", "revit_set_parameters", "revit_set_element_material", "revit_export_view_image" },
                    nextSteps = "Keep geometry bounded; preview and validate topology/intersections before approval; assign only existing materials."
                },
                "revit://workflow/site-design" => new
                {
                    intent = "site-design",
                    readFirst = new[] { "revit_get_capabilities", "revit_get_design_readiness", "revit_list_levels", "revit_list_materials", "revit_validate_model" },
                    previewFirst = new[] { "revit_preview_mutation" },
                    approvalRequired = new[] { "revit_create_toposolid", "revit_shape_toposolid", "revit_create_toposolid_subdivision", "revit_set_element_material", "revit_export_view_image", "revit_export_views_pdf", "revit_export_view_dwg", "revit_export_ifc", "revit_create_property_line", "revit_set_property_line_boundary" },
                    nextSteps = "Limit terrain points and shape edits; use dry-run for grading/subdivision; verify the resulting site in a view before export."
                },
                "revit://workflow/full-design" => new
                {
                    intent = "full-design",
                    disabledByDefault = new[] { "revit_create_nurbs_solid" },
                    phase = new[] { "inspect-capabilities", "read-levels-and-schemes", "preview-plan-scaffolding", "preview-bounded-form", "preview-site", "request-approval", "execute-atomic-mutations", "validate-warnings-clashes-diff", "create-views-and-sheets", "export-qa" },
                    readFirst = new[] { "revit_get_capabilities", "revit_get_design_readiness", "revit_get_project", "revit_get_elements_details", "revit_list_levels", "revit_list_area_schemes", "revit_list_views", "revit_list_view_family_types", "revit_list_building_types", "revit_list_wall_types", "revit_list_family_types", "revit_list_adaptive_family_types", "revit_list_materials", "revit_list_mep_types", "revit_list_mep_connectors", "revit_list_rebar_types", "revit_validate_model", "revit_design_qa", "revit_check_bounding_box_clashes", "revit_check_solid_clashes" },
                    previewFirst = new[] { "revit_preview_mutation" },
                    approvalRequired = new[] { "revit_batch_mutation", "revit_create_plan_view", "revit_create_area_plan_view", "revit_create_reference_planes", "revit_create_model_curves", "revit_create_levels", "revit_create_walls", "revit_create_arc_walls", "revit_create_spline_walls", "revit_create_wall_opening", "revit_create_host_opening", "revit_create_floor", "revit_create_floors", "revit_create_curved_floors", "revit_create_ceiling", "revit_create_ceilings", "revit_create_curved_ceilings", "revit_create_roof", "revit_create_roofs", "revit_create_curved_roofs", "revit_create_typed_floor", "revit_create_typed_ceiling", "revit_create_typed_roof", "revit_create_straight_stair", "revit_place_structural_members", "revit_place_structural_columns", "revit_place_hosted_family_instances", "revit_place_adaptive_components", "revit_create_room_boundary_lines", "revit_create_space_boundary_lines", "revit_create_area_boundary_lines", "revit_create_room", "revit_create_rooms", "revit_create_space", "revit_create_spaces", "revit_create_area", "revit_create_areas", "revit_create_pipe", "revit_create_duct", "revit_create_pipe_route", "revit_create_duct_route", "revit_create_mep_fitting", "revit_connect_mep_connectors", "revit_create_conduit", "revit_create_cable_tray", "revit_create_conduit_route", "revit_create_mesh", "revit_create_brep_solid", "revit_create_nurbs_surface", "revit_create_nurbs_solid", "revit_create_solid_extrusion", "revit_create_blend_solid", "revit_create_swept_solid", "revit_create_spline_swept_solid", "revit_create_swept_blend_solid", "revit_create_loft_solid", "revit_create_revolved_solid", "revit_boolean_solid_operation", "revit_set_element_material", "revit_create_toposolid", "revit_shape_toposolid", "revit_create_property_line", "revit_set_property_line_boundary", "revit_create_3d_view", "revit_set_3d_section_box", "revit_create_section_view", "revit_create_elevation_view", "revit_create_detail_view", "revit_create_sheet", "revit_place_viewport", "revit_export_views_pdf", "revit_export_view_image", "revit_export_ifc" },
                    evidenceFirst = new[] { "revit_get_model_summary" },
                    writebackRequired = new[] { "revit_set_parameters" },
                    validationCreateOptIn = new { readFirst = new[] { "revit_list_rebar_types" }, approvalRequired = new[] { "revit_create_freeform_rebar" }, explicitIntent = true },
                    alreadyApprovedAdhocOnly = new[] { "revit_export_view_dwg" },
                    disabledFilesystemUnlessApproved = new[] { "revit_import_dwg" },
                    nextSteps = "Keep every phase bounded; preview and validate before one approval-gated atomic mutation batch; never claim completion before warnings, clashes, document diff and visual/document export checks pass."
                },
                _ => throw new InvalidOperationException("Unknown resource URI.")
            })
        } }
    };

    /// <summary>
    /// The tool name must match a case exactly, because C# string switches compare ordinally and
    /// case-sensitively. "Revit_get_project" therefore falls to the default and throws "Tool is not
    /// allowlisted.". This switch alone decides what can run: a name in ListedTools but absent here
    /// cannot be called, and ListedTools is not consulted. The typed floor, ceiling and roof names
    /// reuse CreateFloor, CreateCeiling and CreateRoof, so they behave identically. In
    /// revit_get_project, the central model path and GUID are null unless the document is
    /// workshared, and projectInformationId is null when ProjectInformation is null.
    /// </summary>
    private static object CallTool(UIApplication uiApplication, Document document, string name, JsonElement args) => name switch
    {
        "revit_preview_mutation" => PreviewMutation(uiApplication, document, args),
        "revit_batch_mutation" => BatchMutation(uiApplication, document, args),
        "revit_get_project" => new
        {
            title = document.Title,
            path = document.PathName,
            isWorkshared = document.IsWorkshared,
            isDetached = document.IsDetached,
            centralModelPath = document.IsWorkshared ? ModelPathUtils.ConvertModelPathToUserVisiblePath(document.GetWorksharingCentralModelPath()) : null,
            centralModelGuid = document.IsWorkshared ? document.WorksharingCentralGUID.ToString() : null,
            isFamilyDocument = document.IsFamilyDocument,
            isReadOnly = document.IsReadOnly,
            isReadOnlyFile = document.IsReadOnlyFile,
            applicationVersion = document.Application.VersionNumber,
            applicationBuild = document.Application.VersionBuild,
            projectInformationId = document.ProjectInformation?.Id.Value,
        },
        "revit_get_capabilities" => GetCapabilities(document),
        "revit_session_get_status" => GetSessionStatus(uiApplication, document),
        "revit_project_get_units" => GetProjectUnits(document),
        "revit_project_get_coordinates" => GetProjectCoordinates(document),
        "revit_model_get_element" => ModelGetElement(document, args),
        "revit_model_query_elements" => ModelQueryElements(document, args),
        "revit_model_get_relationships" => ModelGetRelationships(document, args),
        "revit_model_get_scene_graph" => ModelGetSceneGraph(document, args),
        "revit_geometry_extract_region" => GeometryExtractRegion(document, args),
        "revit_geometry_extract_elements" => GeometryExtractElements(document, args),
        "revit_family_create_parametric" => FamilyCreateParametric(uiApplication, document, args),
        "revit_schedule_read" => ScheduleRead(document, args),
        "revit_plan_create" => PlanCreate(document, args),
        "revit_plan_validate" => PlanValidate(document, args),
        "revit_plan_dry_run" => PlanDryRun(document, args),
        "revit_plan_request_approval" => PlanRequestApproval(document, args),
        "revit_transaction_apply" => TransactionApply(document, args),
        "revit_checkpoint_create" => CheckpointCreate(document, args),
        "revit_checkpoint_restore" => CheckpointRestore(document, args),
        "revit_diff_model" => DiffModel(document, args),
        "revit_cache_get_status" => CacheGetStatus(document),
        "revit_cache_invalidate" => CacheInvalidate(document, args),
        "revit_capture_view" => CaptureView(document, args),
        "revit_capture_overlay" => CaptureOverlay(document, args),
        "revit_capture_compare" => CaptureCompare(document, args),
        "revit_get_design_readiness" => GetDesignReadiness(document),
        "revit_get_workflow" => GetWorkflow(document, args),
        "revit_get_document_diff" => GetDocumentDiff(document, args),
        "revit_validate_dynamo_graph" => ValidateDynamoGraph(document, args),
        "revit_run_dynamo_graph" => RunDynamoGraph(uiApplication, document, args),
        "revit_list_property_lines" => ListPropertyLines(document, args),
        "revit_create_property_line" => CreatePropertyLine(document, args),
        "revit_set_property_line_boundary" => SetPropertyLineBoundary(document, args),
        "revit_get_family_document_summary" => GetFamilyDocumentSummary(document, args),
        "revit_list_approved_family_files" => ListApprovedFamilyFiles(args),
        "revit_inspect_approved_family_file" => InspectApprovedFamilyFile(document, args),
        "revit_load_family_symbol" => LoadFamilySymbol(document, args),
        "revit_create_family_extrusion" => CreateFamilyExtrusion(document, args),
        "revit_set_family_parameter" => SetFamilyParameter(document, args),
        "revit_get_active_view" => GetActiveView(document),
        "revit_select_elements" => SelectElements(uiApplication, args),
        "revit_get_selection" => GetSelection(uiApplication, args),
        "revit_save_document" => SaveDocument(document),
        "revit_open_view" => OpenView(uiApplication, args),
        "revit_list_elements" => ListElements(document, args),
        "revit_get_model_summary" => GetModelSummary(document, args),
        "revit_query_elements" => QueryElements(document, args),
        "revit_get_elements_details" => GetElementsDetails(document, args),
        "revit_list_levels" => ListLevels(document, args),
        "revit_list_views" => ListViews(document, args),
        "revit_list_view_family_types" => ListViewFamilyTypes(document, args),
        "revit_list_view_templates" => ListViewTemplates(document, args),
        "revit_list_schedules" => ListSchedules(document, args),
        "revit_export_schedule_csv" => ExportScheduleCsv(document, args),
        "revit_export_view_image" => ExportViewImage(document, args),
        "revit_export_views_pdf" => ExportViewsPdf(document, args),
        "revit_export_view_dwg" => ExportViewDwg(document, args),
        "revit_export_ifc" => ExportIfc(document, args),
        "revit_import_dwg" => ImportDwg(document, args),
        "revit_list_worksets" => ListWorksets(document, args),
        "revit_get_worksharing_status" => GetWorksharingStatus(document),
        "revit_list_linked_documents" => ListLinkedDocuments(document, args),
        "revit_list_materials" => ListMaterials(document, args),
        "revit_list_rooms" => ListRooms(document, args),
        "revit_list_spatial_elements" => ListSpatialElements(document, args),
        "revit_list_area_schemes" => ListAreaSchemes(document, args),
        "revit_create_room" => CreateRoom(document, args),
        "revit_create_rooms" => CreateRooms(document, args),
        "revit_list_family_types" => ListFamilyTypes(document, args),
        "revit_list_adaptive_family_types" => ListAdaptiveFamilyTypes(document, args),
        "revit_list_wall_types" => ListWallTypes(document, args),
        "revit_list_roof_types" => ListTypesOf<RoofType>(document, args, "roofTypes"),
        "revit_list_floor_types" => ListTypesOf<FloorType>(document, args, "floorTypes"),
        "revit_list_building_types" => ListBuildingTypes(document, args),
        "revit_list_mep_types" => ListMepTypes(document, args),
        "revit_list_mep_connectors" => ListMepConnectors(document, args),
        "revit_list_rebar_types" => ListRebarTypes(document, args),
        "revit_create_freeform_rebar" => CreateFreeFormRebar(document, args),
        "revit_create_mep_fitting" => CreateMepFitting(document, args),
        "revit_connect_mep_connectors" => ConnectMepConnectors(document, args),
        "revit_create_conduit" => CreateConduit(document, args),
        "revit_create_cable_tray" => CreateCableTray(document, args),
        "revit_create_conduit_route" => CreateConduitRoute(document, args),
        "revit_create_cable_tray_route" => CreateCableTrayRoute(document, args),
        "revit_list_sheets" => ListSheets(document, args),
        "revit_list_grids" => ListGrids(document, args),
        "revit_validate_model" => ValidateModel(document, args),
        "revit_design_qa" => RunDesignQa(document, args),
        "revit_check_bounding_box_clashes" => CheckBoundingBoxClashes(document, args),
        "revit_check_solid_clashes" => CheckSolidClashes(document, args),
        "revit_boolean_solid_operation" => BooleanSolidOperation(document, args),
        "revit_get_element" => GetElement(document, args),
        "revit_get_geometry_summary" => GetGeometrySummary(document, args),
        "revit_get_element_mesh" => GetElementMesh(document, args),
        "revit_set_parameter" => SetParameter(document, args),
        "revit_set_parameters" => SetParameters(document, args),
        "revit_set_element_material" => SetElementMaterial(document, args),
        "revit_change_element_type" => ChangeElementType(document, args),
        "revit_create_wall" => CreateWall(document, args),
        "revit_create_model_curves" => CreateModelCurves(document, args),
        "revit_preview_mesh" => PreviewMesh(args),
        "revit_create_mesh" => CreateMesh(document, args),
        "revit_create_brep_solid" => CreateBrepSolid(document, args),
        "revit_create_nurbs_surface" => CreateNurbsSurface(document, args),
        "revit_create_nurbs_solid" => CreateNurbsSolid(document, args),
        "revit_create_solid_extrusion" => CreateSolidExtrusion(document, args),
        "revit_create_blend_solid" => CreateBlendSolid(document, args),
        "revit_create_swept_solid" => CreateSweptSolid(document, args),
        "revit_create_spline_swept_solid" => CreateSplineSweptSolid(document, args),
        "revit_create_swept_blend_solid" => CreateSweptBlendSolid(document, args),
        "revit_create_loft_solid" => CreateLoftSolid(document, args),
        "revit_create_revolved_solid" => CreateRevolvedSolid(document, args),
        "revit_apply_view_template" => ApplyViewTemplate(document, args),
        "revit_create_plan_view" => CreatePlanView(document, args),
        "revit_create_area_plan_view" => CreateAreaPlanView(document, args),
        "revit_create_space" => CreateSpace(document, args),
        "revit_create_spaces" => CreateSpaces(document, args),
        "revit_create_area" => CreateArea(document, args),
        "revit_create_areas" => CreateAreas(document, args),
        "revit_create_section_view" => CreateSectionView(document, args),
        "revit_create_elevation_view" => CreateElevationView(document, args),
        "revit_create_3d_view" => Create3DView(document, args),
        "revit_set_3d_section_box" => Set3DSectionBox(document, args),
        "revit_create_callout_view" => CreateCalloutView(document, args),
        "revit_create_detail_view" => CreateDetailView(document, args),
        "revit_create_reference_callout" => CreateReferenceCallout(document, args),
        "revit_create_reference_section" => CreateReferenceSection(document, args),
        "revit_create_sheet" => CreateSheet(document, args),
        "revit_place_viewport" => PlaceViewport(document, args),
        "revit_create_levels" => CreateLevels(document, args),
        "revit_create_grids" => CreateGrids(document, args),
        "revit_create_reference_planes" => CreateReferencePlanes(document, args),
        "revit_create_grid_dimension" => CreateGridDimension(document, args),
        "revit_tag_element" => TagElement(document, args),
        "revit_draw_detail_lines" => DrawDetailLines(document, args),
        "revit_create_text_notes" => CreateTextNotes(document, args),
        "revit_create_room_boundary_lines" => CreateRoomBoundaryLines(document, args),
        "revit_create_space_boundary_lines" => CreateSpaceBoundaryLines(document, args),
        "revit_create_area_boundary_lines" => CreateAreaBoundaryLines(document, args),
        "revit_create_floor" => CreateFloor(document, args),
        "revit_create_floors" => CreateFloors(document, args),
        "revit_create_curved_floors" => CreateCurvedFloors(document, args),
        "revit_create_curved_ceilings" => CreateCurvedCeilings(document, args),
        "revit_create_curved_roofs" => CreateCurvedRoofs(document, args),
        "revit_create_typed_floor" => CreateFloor(document, args),
        "revit_create_ceiling" => CreateCeiling(document, args),
        "revit_create_ceilings" => CreateCeilings(document, args),
        "revit_create_typed_ceiling" => CreateCeiling(document, args),
        "revit_create_roof" => CreateRoof(document, args),
        "revit_create_roofs" => CreateRoofs(document, args),
        "revit_create_typed_roof" => CreateRoof(document, args),
        "revit_create_straight_stair" => CreateStraightStair(document, args),
        "revit_create_toposolid" => CreateToposolid(document, args),
        "revit_shape_toposolid" => ShapeToposolid(document, args),
        "revit_create_toposolid_subdivision" => CreateToposolidSubdivision(document, args),
        "revit_create_walls" => CreateWalls(document, args),
        "revit_create_arc_walls" => CreateArcWalls(document, args),
        "revit_create_spline_walls" => CreateSplineWalls(document, args),
        "revit_create_wall_opening" => CreateWallOpening(document, args),
        "revit_create_host_opening" => CreateHostOpening(document, args),
        "revit_create_pipe" => CreatePipe(document, args),
        "revit_create_duct" => CreateDuct(document, args),
        "revit_create_pipe_route" => CreatePipeRoute(document, args),
        "revit_create_duct_route" => CreateDuctRoute(document, args),
        "revit_place_family_instance" => PlaceFamilyInstance(document, args),
        "revit_place_hosted_family_instance" => PlaceHostedFamilyInstance(document, args),
        "revit_place_hosted_family_instances" => PlaceHostedFamilyInstances(document, args),
        "revit_place_structural_member" => PlaceStructuralMember(document, args),
        "revit_place_structural_members" => PlaceStructuralMembers(document, args),
        "revit_place_structural_column" => PlaceStructuralColumn(document, args),
        "revit_place_structural_columns" => PlaceStructuralColumns(document, args),
        "revit_transform_element" => TransformElement(document, args),
        "revit_delete_elements" => DeleteElements(document, args),
        "revit_place_family_instances" => PlaceFamilyInstances(document, args),
        "revit_place_adaptive_component" => PlaceAdaptiveComponent(document, args),
        "revit_place_adaptive_components" => PlaceAdaptiveComponents(document, args),
        _ => throw new InvalidOperationException("Tool is not allowlisted.")
    };

    /// <summary>
    /// Prepares a transaction so that failures Revit reports for it go to FailureMessageCollector
    /// instead of forced modal handling. It must be paired with CommitOrExplain on the same
    /// transaction, because that method reads and then clears the list created here.
    /// </summary>
    private static void StartCapturingFailures(Transaction transaction)
    {
        // Start runs before the shared list is replaced, so if Start throws, capturedFailures
        // keeps whatever value it had before this call.
        transaction.Start();
        // A fresh list for each transaction. Because capturedFailures is a single static field,
        // two transactions captured at the same time would share and overwrite it, so only one may
        // be open between this call and CommitOrExplain.
        capturedFailures = new List<string>();
        var options = transaction.GetFailureHandlingOptions();
        // Revit calls a failures preprocessor during failure processing for this transaction,
        // which lets failures be handled in code instead of being posted to the user.
        options.SetFailuresPreprocessor(new FailureMessageCollector());
        // Revit clears failure messages when the transaction is rolled back, so a failed commit
        // does not leave them to be posted afterwards.
        options.SetClearAfterRollback(true);
        // Revit is not forced to resolve failures through modal handling when this transaction
        // ends.
        options.SetForcedModalHandling(false);
        // The options object is only applied once it is set back on the transaction. Without this
        // call, the preprocessor and the two flags above would have no effect.
        transaction.SetFailureHandlingOptions(options);
    }

    /// <summary>
    /// Commits and gathers what Revit reported, and turns any status other than Committed into an
    /// exception. For example, a transaction named "Create walls" that ends RolledBack with
    /// captured messages a, b and c throws: Revit did not keep "Create walls" (RolledBack); nothing
    /// was changed. Revit said: a | b | c. Messages captured on a successful commit are still
    /// copied into messages, and no exception is thrown. If StartCapturingFailures was not called
    /// first, capturedFailures is null and no Revit detail is added.
    /// </summary>
    private static void CommitOrExplain(Transaction transaction, List<string>? messages = null)
    {
        // Revit runs failure processing as part of Commit, so capturedFailures is read only after
        // this call returns.
        var status = transaction.Commit();
        // A null messages argument makes this a no-op through the null-conditional call, and so
        // does a null capturedFailures. The caller gets every captured message, not only the first
        // five.
        if (capturedFailures is not null) messages?.AddRange(capturedFailures);
        // The exception text is capped at the first five messages. With seven captured messages,
        // only five appear after "Revit said:", while messages still receives all seven.
        var detail = capturedFailures is { Count: > 0 } ? " Revit said: " + string.Join(" | ", capturedFailures.Take(5)) : "";
        // The list is reset before any throw, so the next transaction starts from null even when
        // this one failed. It also means a second call without a new StartCapturingFailures
        // reports no Revit detail.
        capturedFailures = null;
        // Statuses other than Committed, such as RolledBack, throw here. The exception tells the
        // caller that the model was left unchanged.
        if (status != TransactionStatus.Committed)
            throw new InvalidOperationException($"Revit did not keep \"{transaction.GetName()}\" ({status}); nothing was changed.{detail}");
    }

    /// <summary>
    /// Builds the tools/list payload from Tools(). Each definition is serialized to a mutable
    /// JsonObject, duplicates are dropped by name, and a units note is appended to descriptions of
    /// tools that take numeric or array input. The output follows the order of Tools().
    /// </summary>
    private static JsonArray ListedTools()
    {
        // The tools are collected as JsonNodes rather than typed objects, so their descriptions
        // can be edited in place before being returned.
        var tools = new JsonArray();
        // Names are compared ordinally, so two names that differ only by case both stay in the
        // list.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var definition in Tools())
        {
            // Serializing the definition gives a JSON object whose fields can be read and
            // rewritten by name, whatever CLR type Tools() yields.
            var tool = JsonSerializer.SerializeToNode(definition)!.AsObject();
            // A definition with no name becomes the empty string. All nameless definitions
            // therefore collapse into the first one.
            var name = tool["name"]?.GetValue<string>() ?? "";
            // The first definition with a given name wins, and later duplicates are skipped before
            // any description is changed.
            if (!names.Add(name)) continue;
            // The schema is inspected as raw JSON text, not walked as a tree, so the check below
            // works at any nesting depth.
            var schema = tool["inputSchema"]?.ToJsonString();
            // This is a plain text search for the quoted tokens "number" or "array" anywhere in
            // the schema, so it matches any string equal to either word. For example,
            // {"type":"object","properties":{"x":{"type":"number"}}} gets the note. A schema that
            // uses only "integer" and "string" does not.
            if (schema?.Contains("\"number\"", StringComparison.Ordinal) is true || schema?.Contains("\"array\"", StringComparison.Ordinal) is true)
                tool["description"] = tool["description"]?.GetValue<string>() + UnitsNote;
            // The node is added after any edit, so the returned array carries the amended
            // description rather than the original definition.
            tools.Add(tool);
        }
        return tools;
    }
}
