// Stand-in for the Revit API (Autodesk.Revit.DB): Transaction, SubTransaction and TransactionGroup
// over a snapshot of the element store, so RollBack restores what was created, deleted or changed;
// failure handling through IFailuresPreprocessor; DocumentChanged raised on commit.
using System.Collections;
using System.Reflection;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>A copy of every element's fields, taken when a transaction (or group) starts.</summary>
    internal sealed class ModelSnapshot
    {
        private readonly Dictionary<long, Element> elements;
        private readonly Dictionary<Element, (FieldInfo Field, object Value)[]> state = new();
        private readonly List<FailureMessage> warnings;
        private readonly bool modified;
        private readonly object familyState;

        internal ModelSnapshot(Document document)
        {
            modified = document.IsModified;
            elements = new Dictionary<long, Element>(document.elements);
            foreach (var element in elements.Values) state[element] = Fields(element.GetType()).Select(f => (f, Copy(f.GetValue(element)))).ToArray();
            warnings = document.warnings.ToList();
            familyState = document.familyManager?.SaveState();
        }

        internal ICollection<long> Ids => elements.Keys;

        internal void Restore(Document document)
        {
            document.elements = new Dictionary<long, Element>(elements);
            foreach (var (element, fields) in state)
                foreach (var (field, value) in fields) field.SetValue(element, Copy(value));
            document.warnings.Clear();
            document.warnings.AddRange(warnings);
            document.IsModified = modified;
            if (familyState != null) document.familyManager.RestoreState(familyState);
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out var cached)) return cached;
                var fields = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsInitOnly || f.FieldType.IsValueType || f.FieldType == typeof(string)));
                // Read-only fields hold collections that are copied element-wise below.
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => f.IsInitOnly && !(f.FieldType.IsValueType || f.FieldType == typeof(string))));
                return FieldCache[type] = fields.Distinct().ToArray();
            }
        }

        /// <summary>Copies mutable parts (collections, locations, parameters); immutable values are shared.</summary>
        internal static object Copy(object value)
        {
            switch (value)
            {
                case null: return null;
                case IStateful stateful: return stateful.CloneState();
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Copy(arrayCopy.GetValue(i)), i);
                    return arrayCopy;
                case IDictionary dictionary when value.GetType().IsGenericType:
                    var dictionaryCopy = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry entry in dictionary) dictionaryCopy[entry.Key] = Copy(entry.Value);
                    return dictionaryCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(Copy(item));
                    return listCopy;
                default: return value;
            }
        }
    }

    /// <summary>What the innermost open transaction has done so far.</summary>
    internal sealed class TransactionState
    {
        internal TransactionState(Document document, TransactionState outer)
        {
            Outer = outer;
            Snapshot = new ModelSnapshot(document);
        }
        internal TransactionState Outer { get; }
        internal ModelSnapshot Snapshot { get; }
        internal readonly HashSet<long> added = new(), modified = new(), deleted = new();
        internal readonly List<FailureMessage> failures = new();

        /// <summary>Folds a committed sub-transaction into this one.</summary>
        internal void Merge(TransactionState inner)
        {
            added.UnionWith(inner.added);
            modified.UnionWith(inner.modified);
            deleted.UnionWith(inner.deleted);
            failures.AddRange(inner.failures);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private TransactionState state;
        private FailureHandlingOptions failureOptions = new FailureHandlingOptions();
        private string name;

        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name) { this.document = document; this.name = name; }

        public string GetName() => name;
        public void SetName(string name) => this.name = name;
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        /// <summary>
        /// Always true in this stub. In Revit, IsValidObject turns false once the transaction
        /// object is no longer valid, for example after it has been disposed.
        /// </summary>
        public bool IsValidObject => true;
        public FailureHandlingOptions GetFailureHandlingOptions() => failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureOptions = options ?? new FailureHandlingOptions();

        public TransactionStatus Start(string name) { this.name = name; return Start(); }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            if (document.transaction != null) throw new Exceptions.InvalidOperationException("Starting a new transaction is not permitted: another transaction is open. Use a SubTransaction.");
            if (string.IsNullOrEmpty(name)) throw new Exceptions.InvalidOperationException("A transaction needs a name.");
            state = new TransactionState(document, null);
            document.transaction = state;
            return status = TransactionStatus.Started;
        }

        /// <summary>Runs the failure preprocessor; errors roll the transaction back, kept warnings stay on the document.</summary>
        public TransactionStatus Commit()
        {
            RequireStarted();
            var failures = state.failures.ToList();
            var preprocessor = failureOptions.Preprocessor;
            var accessor = new FailuresAccessor(document, failures);
            // The preprocessor's returned FailureProcessingResult is ignored here. Revit acts on
            // it, so returning ProceedWithRollBack does not by itself roll this transaction back;
            // only non-warning failures still left in the accessor do.
            if (preprocessor != null && failures.Count > 0) preprocessor.PreprocessFailures(accessor);
            if (accessor.Remaining.Any(f => f.GetSeverity() != FailureSeverity.Warning)) return RollBack();
            document.warnings.AddRange(accessor.Remaining);
            var done = state;
            document.transaction = null;
            state = null;
            var existing = done.Snapshot.Ids;
            var added = done.added.Where(document.elements.ContainsKey).ToHashSet();
            var deleted = done.deleted.Where(existing.Contains).ToHashSet();
            var modified = done.modified.Where(id => existing.Contains(id) && document.elements.ContainsKey(id)).ToHashSet();
            if (document.history.Count == 0) document.history.Add((document.version, new(), new(), new()));
            document.version = Guid.NewGuid();
            document.history.Add((document.version, added, modified, deleted));
            if (document.TransactionGroupDepth > 0) document.groupChanges?.Merge(done);
            document.Application?.RaiseDocumentChanged(new DocumentChangedEventArgs(document, added, modified, deleted, new[] { name }, UndoOperation.TransactionCommitted));
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            state.Snapshot.Restore(document);
            document.transaction = null;
            state = null;
            return status = TransactionStatus.RolledBack;
        }

        private void RequireStarted()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private TransactionState state;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { this.document = document; }
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;

        public TransactionStatus Start()
        {
            if (document.transaction == null) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            state = new TransactionState(document, document.transaction);
            document.transaction = state;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            state.Outer.Merge(state);
            document.transaction = state.Outer;
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            state.Snapshot.Restore(document);
            document.transaction = state.Outer;
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private ModelSnapshot snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private string name;

        public TransactionGroup(Document document) : this(document, null) { }
        public TransactionGroup(Document document, string name) { this.document = document; this.name = name; }

        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        /// <summary>
        /// Always true in this stub. In Revit, IsValidObject turns false once the group object is
        /// no longer valid.
        /// </summary>
        public bool IsValidObject => true;

        public TransactionStatus Start(string name) { this.name = name; return Start(); }

        public TransactionStatus Start()
        {
            if (document.transaction != null) throw new Exceptions.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            snapshot = new ModelSnapshot(document);
            if (document.TransactionGroupDepth++ == 0) document.groupChanges = new TransactionState(document, null);
            return status = TransactionStatus.Started;
        }

        /// <summary>Restores the model as it was when the group started, undoing every committed transaction in it.</summary>
        public TransactionStatus RollBack()
        {
            End();
            var changes = document.groupChanges;
            snapshot.Restore(document);
            if (document.TransactionGroupDepth == 0) document.groupChanges = null;
            if (document.history.Count == 0) document.history.Add((document.version, new(), new(), new()));
            document.version = Guid.NewGuid();
            var existing = snapshot.Ids;
            var undoneAdded = changes?.added.Where(id => !existing.Contains(id)).ToHashSet() ?? new HashSet<long>();
            var restored = changes?.deleted.Where(existing.Contains).ToHashSet() ?? new HashSet<long>();
            var modified = changes?.modified.Where(id => existing.Contains(id) && !restored.Contains(id)).ToHashSet() ?? new HashSet<long>();
            document.history.Add((document.version, restored, modified, undoneAdded));
            if (undoneAdded.Count + restored.Count + modified.Count > 0)
                document.Application?.RaiseDocumentChanged(new DocumentChangedEventArgs(document, restored, modified, undoneAdded, new[] { name }, UndoOperation.TransactionGroupRolledBack));
            return status = TransactionStatus.RolledBack;
        }

        public TransactionStatus Commit() { End(); if (document.TransactionGroupDepth == 0) document.groupChanges = null; return status = TransactionStatus.Committed; }
        /// <summary>
        /// Here Assimilate only commits, so each inner transaction keeps its own history entry. In
        /// Revit, Assimilate merges the group's transactions into a single undo item.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();

        private void End()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (document.transaction != null) throw new Exceptions.InvalidOperationException("A transaction inside the group is still open.");
            document.TransactionGroupDepth--;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }
        internal bool ForcedModalHandling { get; private set; } = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool modal) { ForcedModalHandling = modal; return this; }
        /// <summary>
        /// The argument is ignored and nothing is stored. In Revit, SetDelayedMiniWarnings sets
        /// that option on the handling options.
        /// </summary>
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailureMessage
    {
        private readonly FailureSeverity severity;
        private readonly string description;
        private readonly ElementId[] failing;
        internal FailureMessage(FailureSeverity severity, string description, ElementId[] failing)
        {
            this.severity = severity;
            this.description = description;
            this.failing = failing ?? Array.Empty<ElementId>();
        }
        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => description;
        public ICollection<ElementId> GetFailingElements() => failing.ToList();
        /// <summary>
        /// Always an empty list in this stub, whatever the failure. In Revit, a failure message can
        /// report additional elements beyond the failing ones.
        /// </summary>
        public ICollection<ElementId> GetAdditionalElements() => new List<ElementId>();
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        internal FailureMessage Message { get; }
        public FailureSeverity GetSeverity() => Message.GetSeverity();
        public string GetDescriptionText() => Message.GetDescriptionText();
        public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
    }

    public class FailuresAccessor
    {
        private readonly Document document;
        internal FailuresAccessor(Document document, List<FailureMessage> failures) { this.document = document; Remaining = failures; }
        internal List<FailureMessage> Remaining { get; }
        public Document GetDocument() => document;
        public IList<FailureMessageAccessor> GetFailureMessages() => Remaining.Select(f => new FailureMessageAccessor(f)).ToList();
        public FailureSeverity GetSeverity() => Remaining.Select(f => f.GetSeverity()).DefaultIfEmpty(FailureSeverity.None).Max();
        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning) throw new Exceptions.ArgumentException("Only warnings can be deleted.");
            Remaining.Remove(message.Message);
        }
        public void DeleteAllWarnings() => Remaining.RemoveAll(f => f.GetSeverity() == FailureSeverity.Warning);
    }
}
