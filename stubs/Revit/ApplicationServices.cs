// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices): the running application, its
// version, open documents and the application-level events.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
        public string VersionBuild => Application.VersionBuild;
        public string VersionName => Application.VersionName;
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => Application.DocumentChanged += value;
            remove => Application.DocumentChanged -= value;
        }

        /// <summary>Raised by the host once start-up is done; the sender is the Application.</summary>
        internal void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(Application, new ApplicationInitializedEventArgs());
    }

    public class Application
    {
        internal readonly List<Document> documents = new();
        private static int newProjects;

        public Application(string versionNumber)
        {
            VersionNumber = versionNumber;
            VersionBuild = versionNumber + ".0.0.0";
            VersionName = "Autodesk Revit " + versionNumber;
        }

        public string VersionNumber { get; }
        public string VersionBuild { get; }
        public string VersionName { get; }
        public string Username { get; set; } = Environment.UserName;
        /// <summary>
        /// This is a fixed string here; in Revit, Application.Language gives a LanguageType enum
        /// value for the running language.
        /// </summary>
        public string Language => "English_USA";
        public double VertexTolerance => 0.0005233832795;
        public double ShortCurveTolerance => 0.00256;
        public string FamilyTemplatePath { get; set; } = string.Empty;
        public DocumentSet Documents => new DocumentSet(documents);
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

        /// <summary>A new, empty project, titled Project1, Project2 ... as new projects are numbered in a session: categories, project information, site location and base points.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            var document = new Document(this, "Project" + Interlocked.Increment(ref newProjects), false);
            using var transaction = new Transaction(document, "New project");
            transaction.Start();
            var info = document.Add(new ProjectInfo { Name = "Project Information" }, BuiltInCategory.OST_ProjectInformation);
            foreach (var name in new[] { "Project Name", "Project Number", "Client Name", "Project Address", "Project Status", "Building Name", "Organization Name", "Author" })
                info.AddParameter(name, StorageType.String, name == "Project Name" ? "Project Name" : string.Empty);
            document.Add(new SiteLocation { Name = "Internal" });
            document.Add(new ProjectLocation { Name = "Internal" });
            document.Add(new BasePoint(false) { Name = "Project Base Point" }, BuiltInCategory.OST_ProjectBasePoint);
            document.Add(new BasePoint(true) { Name = "Survey Point" }, BuiltInCategory.OST_SharedBasePoint);
            transaction.Commit();
            document.history.Clear();
            document.IsModified = false;
            return document;
        }

        /// <summary>Opens a family file (.rfa) of the stand-in's own format.</summary>
        public Document OpenDocumentFile(string fileName) => FamilyFiles.Open(this, Path.GetFileNameWithoutExtension(fileName), Path.GetFullPath(fileName), FamilyFiles.Read(fileName));

        /// <summary>A new family ("Family1" ...) from a family template (.rft) of the stand-in's own format.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!string.Equals(Path.GetExtension(templateFileName), ".rft", StringComparison.OrdinalIgnoreCase)) throw new Exceptions.ArgumentException("The file is not a family template.");
            return FamilyFiles.Open(this, "Family" + (documents.Count(d => d.IsFamilyDocument) + 1), null, FamilyFiles.Read(templateFileName));
        }
    }

    public class DocumentSet : System.Collections.IEnumerable
    {
        private readonly List<Document> items;
        internal DocumentSet(IEnumerable<Document> documents) { items = documents.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }

    public class ApplicationInitializedEventArgs : RevitAPIEventArgs { }

    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone, TransactionRolledBack, TransactionGroupRolledBack }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document document;
        private readonly long[] added, modified, deleted;
        private readonly string[] names;
        internal DocumentChangedEventArgs(Document document, IEnumerable<long> added, IEnumerable<long> modified, IEnumerable<long> deleted, string[] names, UndoOperation operation)
        {
            this.document = document;
            this.added = added.ToArray();
            this.modified = modified.ToArray();
            this.deleted = deleted.ToArray();
            this.names = names;
            Operation = operation;
        }
        public UndoOperation Operation { get; }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added.Select(id => new ElementId(id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds() => modified.Select(id => new ElementId(id)).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => deleted.Select(id => new ElementId(id)).ToList();
        public IList<string> GetTransactionNames() => names.Where(n => n != null).ToList();
    }
}
