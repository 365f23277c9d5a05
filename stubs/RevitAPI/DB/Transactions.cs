// Stand-in for the Revit API: transactions, sub-transactions and groups over the document's undo
// log, with their status, and the failure handling a transaction runs at commit.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Each transaction, sub-transaction and group records the document's undo mark when it starts.
    /// A rollback undoes back to that mark, while a commit of a transaction or group drops the undo
    /// log. A transaction must be the only one open, and a sub-transaction needs one open. At
    /// commit, the failures posted since start are run through the preprocessor: warnings and
    /// resolved failures are dropped, and any error left unresolved rolls the transaction back.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "Transaction") { }
        public Transaction(Document document, string name) { _doc = document; Name = name; }

        public string Name { get; private set; }
        /// <summary>
        /// This is always true here, even after the transaction is disposed, whereas Revit reports
        /// false once the object is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public string GetName() => Name;
        public void SetName(string name) => Name = name;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            if (_doc.ActiveTransaction != null) throw new Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            _mark = _doc.UndoMark;
            _doc.OpenTransactions++;
            _doc.ActiveTransaction = this;
            _doc.PendingFailures.Clear();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            // With no preprocessor set, warnings are dropped and unresolved errors roll back
            // silently. Revit would instead show the failures to the user.
            if (_doc.PendingFailures.Count > 0 && !Preprocess()) return RollBack();
            Close();
            _doc.ForgetUndo();
            return _status = TransactionStatus.Committed;
        }

        /// <summary>Runs the preprocessor over the failures posted in this transaction; false rolls back.</summary>
        private bool Preprocess()
        {
            IFailuresPreprocessor pre = _options.Preprocessor;
            for (int pass = 0; pass < 10 && _doc.PendingFailures.Count > 0; pass++)
            {
                var accessor = new FailuresAccessor(_doc);
                FailureProcessingResult result = pre?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
                if (result == FailureProcessingResult.ProceedWithRollBack) return false;
                if (_doc.PendingFailures.Any(f => f.Severity == FailureSeverity.Error && !f.Resolved)) return false;
                _doc.PendingFailures.RemoveAll(f => f.Severity == FailureSeverity.Warning || f.Resolved);
                if (result == FailureProcessingResult.Continue) break;
            }
            _doc.PendingFailures.Clear();
            return true;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.UndoTo(_mark);
            _doc.PendingFailures.Clear();
            Close();
            return _status = TransactionStatus.RolledBack;
        }

        /// <summary>
        /// The options are ignored and the rollback runs as without them.
        /// </summary>
        public TransactionStatus RollBack(FailureHandlingOptions options) => RollBack();

        private void Close()
        {
            _doc.OpenTransactions--;
            _doc.ActiveTransaction = null;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _doc = document; }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_doc.ActiveTransaction == null) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _mark = _doc.UndoMark;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _doc.UndoTo(_mark);
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, "Group") { }
        public TransactionGroup(Document document, string name) { _doc = document; Name = name; }

        public string Name { get; }
        public bool IsFailureHandlingForcedModal { get; set; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_doc.ActiveTransaction != null) throw new Exceptions.InvalidOperationException("A group cannot start inside a transaction.");
            _mark = _doc.UndoMark;
            _doc.OpenGroups++;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        /// <summary>
        /// Assimilate ends the group exactly as Commit does here. In Revit it merges the group's
        /// transactions into one undo step, while Commit keeps them as separate steps.
        /// </summary>
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
            if (_doc.ActiveTransaction != null) throw new Exceptions.InvalidOperationException("A transaction of the group is still open.");
            _doc.UndoTo(_mark);
            _doc.OpenGroups--;
            return _status = TransactionStatus.RolledBack;
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
            if (_doc.ActiveTransaction != null) throw new Exceptions.InvalidOperationException("A transaction of the group is still open.");
            _doc.OpenGroups--;
            _doc.ForgetUndo();
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// This and the next two setters only return the options and store nothing, so these
        /// settings have no effect in this stub.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool modal) => this;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// <summary>A failure posted while a transaction runs (the stand-in posts them where Revit would).</summary>
    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        public FailureDefinitionId Id { get; }
        internal string Description { get; set; } = string.Empty;
        internal FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        internal bool HasResolution { get; set; }
        internal bool Resolved { get; set; }
        internal List<ElementId> Elements { get; } = new();
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { Elements.AddRange(ids); return this; }
        public FailureMessage SetFailingElement(ElementId id) { Elements.Add(id); return this; }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureMessage _message;
        internal FailureMessageAccessor(FailureMessage message) { _message = message; }
        internal FailureMessage Message => _message;
        public FailureSeverity GetSeverity() => _message.Severity;
        public string GetDescriptionText() => _message.Description;
        public bool HasResolutions() => _message.HasResolution;
        public FailureDefinitionId GetFailureDefinitionId() => _message.Id;
        public ICollection<ElementId> GetFailingElementIds() => _message.Elements.ToList();
        /// <summary>
        /// The chosen resolution type is not stored. ResolveFailure below only marks the message
        /// resolved, where Revit applies the chosen type.
        /// </summary>
        public void SetCurrentResolutionType(FailureResolutionType type) { }
    }

    public enum FailureResolutionType { Default, DeleteElements, FixElements, UnlockConstraints }

    public class FailuresAccessor
    {
        private readonly Document _doc;
        internal FailuresAccessor(Document doc) { _doc = doc; }
        public Document GetDocument() => _doc;
        public IList<FailureMessageAccessor> GetFailureMessages() => _doc.PendingFailures.Select(f => new FailureMessageAccessor(f)).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) =>
            GetFailureMessages().Where(m => m.GetSeverity() == severity).ToList();
        public void DeleteWarning(FailureMessageAccessor message) => _doc.PendingFailures.Remove(message.Message);
        public void DeleteAllWarnings() => _doc.PendingFailures.RemoveAll(f => f.Severity == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor message) { if (message.HasResolutions()) message.Message.Resolved = true; }
        public FailureSeverity GetSeverity() => _doc.PendingFailures.Select(f => f.Severity).DefaultIfEmpty(FailureSeverity.None).Max();
        public string GetTransactionName() => _doc.ActiveTransaction?.Name ?? string.Empty;
    }
}
