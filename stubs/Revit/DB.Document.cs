// Stand-in for the Revit API (Autodesk.Revit.DB.Document): the in-memory element store of a
// project or family document, its versions, warnings, worksets and files.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        internal Dictionary<long, Element> elements = new();
        private long nextId = 1000;
        internal View activeView;
        internal TransactionState transaction;
        internal readonly List<FailureMessage> warnings = new();
        internal readonly List<(Guid Version, HashSet<long> Added, HashSet<long> Modified, HashSet<long> Deleted)> history = new();
        internal Guid version = Guid.NewGuid();
        internal int saves;
        internal FamilyManager familyManager;
        internal int TransactionGroupDepth;
        internal TransactionState groupChanges;

        internal Document(Application application, string title, bool isFamily)
        {
            Application = application;
            Title = title;
            IsFamilyDocument = isFamily;
            Create = new Creation.Document(this);
            if (isFamily)
            {
                FamilyCreate = new Creation.FamilyItemFactory(this);
                familyManager = new FamilyManager(this);
            }
            application?.documents.Add(this);
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; } = string.Empty;
        public bool IsFamilyDocument { get; }
        /// <summary>
        /// Through IsLinked, these values are fixed: this stub never has a workshared, detached,
        /// read-only or linked document, whereas Revit reports the document's real state.
        /// </summary>
        public bool IsWorkshared => false;
        public bool IsDetached => false;
        public bool IsReadOnly => false;
        public bool IsReadOnlyFile => false;
        public bool IsModifiable => transaction != null;
        public bool IsModified { get; internal set; }
        public bool IsLinked => false;
        /// <summary>
        /// Always empty here, whereas a workshared Revit document returns its central model's GUID.
        /// </summary>
        public Guid WorksharingCentralGUID => Guid.Empty;
        public Settings Settings { get; } = new Settings();
        public Creation.Document Create { get; }
        public Creation.FamilyItemFactory FamilyCreate { get; }
        public FamilyManager FamilyManager => familyManager;
        public Family OwnerFamily { get; internal set; }
        public View ActiveView => activeView;
        public ProjectInfo ProjectInformation => elements.Values.OfType<ProjectInfo>().FirstOrDefault();
        public SiteLocation SiteLocation => elements.Values.OfType<SiteLocation>().FirstOrDefault();
        public ProjectLocation ActiveProjectLocation => elements.Values.OfType<ProjectLocation>().FirstOrDefault();
        /// <summary>
        /// Always metric here, whereas Revit reports the project's unit system.
        /// </summary>
        public DisplayUnit DisplayUnitSystem => DisplayUnit.METRIC;

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var element) ? element : null;
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        public Units GetUnits() => new Units();
        public IList<FailureMessage> GetWarnings() => warnings.ToList();
        public WorksetTable GetWorksetTable() => new WorksetTable();
        public ModelPath GetWorksharingCentralModelPath() => null;
        /// <summary>In a family document with an open transaction, dimensions and locked alignments drive the geometry.</summary>
        public void Regenerate() { if (IsFamilyDocument && transaction != null) Dimension.Solve(this); }
        public void Dispose() { }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            Type type = group switch
            {
                ElementTypeGroup.WallType => typeof(WallType), ElementTypeGroup.FloorType => typeof(FloorType),
                ElementTypeGroup.CeilingType => typeof(CeilingType), ElementTypeGroup.RoofType => typeof(RoofType),
                ElementTypeGroup.TextNoteType => typeof(TextNoteType), ElementTypeGroup.LevelType => typeof(LevelType),
                _ => typeof(ViewFamilyType),
            };
            return elements.Values.Where(type.IsInstanceOfType).OrderBy(e => e.Id.Value).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        }

        public Room GetRoomAtPoint(XYZ point) => elements.Values.OfType<Room>().FirstOrDefault(room => room.IsPointInRoom(point));

        /// <summary>Deletes the elements and everything that depends on them (hosted elements, a level's views ...).</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            RequireTransaction();
            var doomed = new List<ElementId>();
            var pending = new Queue<ElementId>(elementIds.Where(id => elements.ContainsKey(id.Value)));
            if (pending.Count != elementIds.Count) throw new Exceptions.ArgumentException("One or more element ids do not exist in the document.");
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                if (doomed.Contains(id) || !elements.TryGetValue(id.Value, out var element)) continue;
                doomed.Add(id);
                foreach (var dependent in elements.Values.Where(e => !doomed.Contains(e.Id) && e.DependsOn(element))) pending.Enqueue(dependent.Id);
            }
            foreach (var id in doomed)
            {
                elements.Remove(id.Value);
                transaction?.deleted.Add(id.Value);
            }
            warnings.RemoveAll(warning => warning.GetFailingElements().Any(doomed.Contains));
            IsModified = true;
            return doomed;
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public static DocumentVersion GetDocumentVersion(Document document) => new DocumentVersion(document.version, document.saves);

        /// <summary>Ids added, modified and deleted by the transactions committed since the given version.</summary>
        public DocumentDifference GetChangedElements(Guid since)
        {
            var start = since == version ? history.Count - 1 : history.FindIndex(entry => entry.Version == since);
            if (start < 0 && since != Guid.Empty) throw new Exceptions.ArgumentException("The version is not one of this document's versions.");
            var added = new HashSet<long>(); var modified = new HashSet<long>(); var deleted = new HashSet<long>();
            foreach (var entry in history.Skip(start + 1))
            {
                foreach (var id in entry.Added) added.Add(id);
                foreach (var id in entry.Modified) if (!added.Contains(id)) modified.Add(id);
                foreach (var id in entry.Deleted) { if (!added.Remove(id)) deleted.Add(id); modified.Remove(id); }
            }
            return new DocumentDifference(added, modified, deleted);
        }

        public bool Close(bool saveModified)
        {
            if (saveModified && IsModified) Save();
            Application?.documents.Remove(this);
            return true;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
            WriteFile(PathName);
        }

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && options?.OverwriteExistingFile != true) throw new Exceptions.FileArgumentAlreadyExistsException("The file " + filepath + " already exists.");
            WriteFile(filepath);
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
        }

        public void SaveAs(string filepath) => SaveAs(filepath, new SaveAsOptions());

        /// <summary>The stand-in's own file: one line per element with its id, class, category and name.</summary>
        internal virtual void WriteFile(string path)
        {
            if (transaction != null) throw new Exceptions.InvalidOperationException("The document cannot be saved while a transaction is open.");
            var lines = new List<string> { "REVIT-STANDIN-DOCUMENT 1", "title\t" + Title, "family\t" + IsFamilyDocument };
            lines.AddRange(elements.Values.OrderBy(e => e.Id.Value).Select(e => $"element\t{e.Id.Value}\t{e.GetType().Name}\t{e.Category?.Name}\t{e.Name}"));
            if (IsFamilyDocument) lines.Add(FamilyFiles.Line(this));
            File.WriteAllLines(path, lines);
            saves++;
            IsModified = false;
        }

        public Document EditFamily(Family loadedFamily)
        {
            if (IsFamilyDocument || loadedFamily?.Document != this) throw new Exceptions.ArgumentException("The family is not loaded in this project.");
            if (transaction != null) throw new Exceptions.InvalidOperationException("EditFamily cannot be called while a transaction is open.");
            return FamilyFiles.Edit(this, loadedFamily);
        }
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions) => FamilyFiles.LoadInto(this, targetDocument, familyLoadOptions);
        public bool LoadFamily(string filename, out Family family) => FamilyFiles.LoadFile(this, filename, null, out family, out _);
        public bool LoadFamilySymbol(string filename, string name, out FamilySymbol symbol) => FamilyFiles.LoadFile(this, filename, name, out _, out symbol);

        internal ElementId NextId() => new ElementId(nextId++);

        /// <summary>Stores a new element (inside an open transaction) and returns it.</summary>
        internal T Add<T>(T element, BuiltInCategory category = BuiltInCategory.INVALID) where T : Element
        {
            RequireTransaction();
            element.Document = this;
            element.Id = NextId();
            if (category != BuiltInCategory.INVALID) element.categoryId = category;
            elements[element.Id.Value] = element;
            transaction?.added.Add(element.Id.Value);
            IsModified = true;
            return element;
        }

        internal void RequireTransaction()
        {
            if (transaction == null) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal void MarkModified(Element element)
        {
            if (!elements.ContainsKey(element.Id.Value)) return;
            RequireTransaction();
            transaction.modified.Add(element.Id.Value);
            IsModified = true;
        }

        /// <summary>Records a failure on the open transaction; the failure preprocessor sees it on commit.</summary>
        internal void PostFailure(FailureSeverity severity, string description, params ElementId[] failing) =>
            transaction?.failures.Add(new FailureMessage(severity, description, failing));
    }

    public enum DisplayUnit { IMPERIAL, METRIC }

    public class DocumentVersion
    {
        internal DocumentVersion(Guid version, int saves) { VersionGUID = version; NumberOfSaves = saves; }
        public Guid VersionGUID { get; }
        public int NumberOfSaves { get; }
    }

    public class DocumentDifference
    {
        private readonly HashSet<long> added, modified, deleted;
        internal DocumentDifference(HashSet<long> added, HashSet<long> modified, HashSet<long> deleted) { this.added = added; this.modified = modified; this.deleted = deleted; }
        public ICollection<ElementId> GetCreatedElementIds() => added.Select(id => new ElementId(id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds() => modified.Select(id => new ElementId(id)).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => deleted.Select(id => new ElementId(id)).ToList();
        public bool AreDeletedElementIdsAvailable => true;
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public bool Compact { get; set; }
        public int MaximumBackups { get; set; } = 3;
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
        public bool Empty => string.IsNullOrEmpty(Path);
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? string.Empty;
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
    }

    public enum WorksetKind { UserWorkset, FamilyWorkset, OtherWorkset, StandardWorkset, ViewWorkset }

    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
    }

    /// <summary>A non-workshared project holds no user worksets.</summary>
    public class Workset
    {
        internal Workset(WorksetId id, string name, WorksetKind kind) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; }
        public bool IsOpen => true;
        public bool IsEditable => true;
        public bool IsDefaultWorkset => Id.IntegerValue == 0;
        public bool IsVisibleByDefault => true;
        public string Owner => string.Empty;
        public Guid UniqueId => Guid.Empty;
    }

    public class WorksetTable
    {
        public Workset GetWorkset(WorksetId id) => null;
        public WorksetId GetActiveWorksetId() => WorksetId.InvalidWorksetId;
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        public FilteredWorksetCollector(Document document) { }
        public FilteredWorksetCollector OfKind(WorksetKind kind) => this;
        public IList<Workset> ToWorksets() => new List<Workset>();
        public IEnumerator<Workset> GetEnumerator() => ToWorksets().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public class WorksharingTooltipInfo
    {
        public string Creator => string.Empty;
        public string Owner => string.Empty;
        public string LastChangedBy => string.Empty;
    }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.OwnedByCurrentUser;
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) => new WorksharingTooltipInfo();
    }
}
