/*
 * Keeps the validation errors of one edition context, grouped per property name, with a separate
 * list for entity-level errors under the null name, and mirrors them into the error collector of
 * whichever document pane is attached. Each public change updates the lists, adds or removes the
 * matching entries in the pane's collector when a pane is set, disposes the errors it drops, and
 * then invokes the change callback supplied at construction with the affected property name.
 * Assigning a different pane removes every stored error from the old pane's collector and adds it
 * to the new one, so errors recorded before any pane exists appear once a pane is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Services.Errors;
using Utilities.DotNet;

namespace PelteRa.ViewModels.Common.Errors
{
    /// <summary>
    /// Error entry that also carries a LocalDescription, the text that GetErrorsLocalDescriptions
    /// returns to bindings.
    /// </summary>
    internal class DocumentErrorInfo : ErrorInfoBase
    {
        private readonly DocumentErrorManager m_errorManager;

        /// <summary>
        /// Read through the manager on each access, so the source follows pane reassignments and is
        /// null while no pane is attached.
        /// </summary>
        public override IErrorSource Source { get { return m_errorManager.DocumentPane; } }
        internal string LocalDescription { get; }

        public DocumentErrorInfo(DocumentErrorManager errorManager, EIssueSeverity type, string globalDescription, string localDescription, Action goToError, string detailedInfo = null, object tag = null)
            : base(type, globalDescription, goToError, detailedInfo, tag)
        {
            m_errorManager = errorManager;
            LocalDescription = localDescription;
        }
    }

    internal sealed class DocumentErrorManager : DisposableObject
    {
        #region fields
        private readonly Dictionary<string, List<DocumentErrorInfo>> m_propertyErrors = new Dictionary<string, List<DocumentErrorInfo>>();
        private readonly List<DocumentErrorInfo> m_entityErrors = new List<DocumentErrorInfo>();

        private readonly Action<string> m_onErrorsChangedAction;
        private DocumentPaneVM m_documentPane;
        #endregion fields

        #region constructors
        public DocumentErrorManager(Action<string> onErrorsChangedAction)
        {
            m_onErrorsChangedAction = onErrorsChangedAction;
        }
        #endregion constructors

        #region properties
        /// <summary>
        /// True when any property list or the entity list is non-empty; empty lists left behind by
        /// clears do not count.
        /// </summary>
        public bool HasErrors { get { return m_propertyErrors.Any(kv => (kv.Value.Count > 0)) || (m_entityErrors.Count > 0); } }

        public EIssueSeverity? HighestErrorSeverity => HighestSeverityError?.Severity;

        /// <summary>
        /// Linear scan over every error; the strict greater-than keeps the first error met among
        /// equal severities, with property lists scanned before entity errors, and an empty manager
        /// yields null.
        /// </summary>
        public DocumentErrorInfo HighestSeverityError
        {
            get
            {
                DocumentErrorInfo highestError = null;
                foreach (var errorInfo in AllErrors)
                {
                    if (highestError == null || errorInfo.Severity > highestError.Severity)
                        highestError = errorInfo;
                }
                return highestError;
            }
        }

        public DocumentPaneVM DocumentPane
        {
            get { return m_documentPane; }
            set
            {
                // Reassigning the current pane does nothing, so this setter never registers the
                // same errors twice in one collector.
                if (m_documentPane == value) return;
                if (m_documentPane != null)
                    DetachFromDocumentPane(m_documentPane);

                m_documentPane = value;
                if (m_documentPane != null)
                    AttachToDocumentPane(m_documentPane);
            }
        }

        private IEnumerable<DocumentErrorInfo> AllErrors
        {
            get { return m_propertyErrors.Values.SelectMany(e=>e).Concat(m_entityErrors); }
        }
        #endregion properties

        #region methods
        /// <summary>
        /// An unknown property name has no list, so nothing is cleared and no callback fires; a
        /// null name always targets the entity list and always notifies.
        /// </summary>
        public void ClearErrors(string propertyName)
        {
            var list = propertyName == null ? m_entityErrors : TryGetErrorsList(propertyName);
            if (list != null)
            {
                ClearErrors(list);
                m_onErrorsChangedAction(propertyName);
            }
        }

        /// <summary>
        /// Creates the property's list on first use, so adding succeeds even for a name not seen
        /// before.
        /// </summary>
        public void AddError(string propertyName, DocumentErrorInfo error)
        {
            var list = propertyName == null ? m_entityErrors : GetErrorsList(propertyName);
            AddError(list, error);
            m_onErrorsChangedAction(propertyName);
        }

        /// <summary>
        /// Throws ArgumentException through the private overload when the error is not in the named
        /// list; an unknown property name is ignored without notifying.
        /// </summary>
        public void RemoveError(string propertyName, DocumentErrorInfo error)
        {
            var list = propertyName == null ? m_entityErrors : TryGetErrorsList(propertyName);
            if (list != null)
            {
                RemoveError(list, error);
                m_onErrorsChangedAction(propertyName);
            }
        }
        

        /// <summary>
        /// Tags are compared with reference equality on object, so boxed values match only when
        /// they are the same instance.
        /// </summary>
        public void RemoveErrorByTag(string propertyName, object tag)
        {
            List<DocumentErrorInfo> errorsByTag;
            if (propertyName == null) errorsByTag = m_entityErrors;
            else errorsByTag = TryGetErrorsList(propertyName);

            if (errorsByTag != null)
            {
                // FindAll copies the matches first, so removing from the underlying list inside
                // ForEach is allowed; the callback fires once per removed error, and not at all
                // when nothing matches.
                errorsByTag.FindAll(e => e.Tag == tag).ForEach(e => {
                        RemoveError(errorsByTag, e);
                        m_onErrorsChangedAction(propertyName);
                });
            }
        }

        /// <summary>
        /// Replaces the property's errors with at most one; passing null just clears them, and the
        /// callback fires in both cases.
        /// </summary>
        public void SetError(string propertyName, DocumentErrorInfo error)
        {
            var list = propertyName == null ? m_entityErrors : GetErrorsList(propertyName);
            ClearErrors(list);
            if (error != null)
                AddError(list, error);
            m_onErrorsChangedAction(propertyName);
        }

        /// <summary>
        /// Returns a deferred projection over the live list, so a later enumeration sees the list
        /// as it is at that moment; like SetError, it creates a list for unknown names.
        /// </summary>
        public System.Collections.IEnumerable GetErrorsLocalDescriptions(string propertyName)
        {
            var list = propertyName == null ? m_entityErrors : GetErrorsList(propertyName);
            return list.Select(e => e.LocalDescription);
        }

        /// <summary>
        /// Disposing removes each error from the pane's collector and disposes it before emptying
        /// the dictionary; both modes drop the pane reference, and finalizing does so without
        /// detaching.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var errorList in m_propertyErrors.Values)
                    ClearErrors(errorList);
                ClearErrors(m_entityErrors);
                m_propertyErrors.Clear();
            }
            m_documentPane = null;
        }

        private List<DocumentErrorInfo> TryGetErrorsList(string propertyName)
        {
            if (m_propertyErrors.TryGetValue(propertyName, out var errors))
                return errors;
            return null;
        }

        private List<DocumentErrorInfo> GetErrorsList(string propertyName)
        {
            var list = TryGetErrorsList(propertyName);
            if (list == null)
            {
                list = new List<DocumentErrorInfo>();
                m_propertyErrors[propertyName] = list;
            }
            return list;
        }

        private void AddError(List<DocumentErrorInfo> errorList, DocumentErrorInfo error)
        {
            errorList.Add(error);
            m_documentPane?.ErrorCollector.AddError(error);
        }

        private void RemoveError(List<DocumentErrorInfo> errorList, DocumentErrorInfo error)
        {
            // Removal order is collector first, then disposal, then the list, so the collector
            // never holds an error after it has been disposed.
            if (!errorList.Contains(error))
                throw new ArgumentException("The error is not present in the error manager");
            m_documentPane?.ErrorCollector.RemoveError(error);
            error.Dispose();
            errorList.Remove(error);
        }

        /// <summary>
        /// Unlike the public methods, this helper does not invoke the change callback; its callers
        /// notify afterwards.
        /// </summary>
        private void ClearErrors(List<DocumentErrorInfo> errorList)
        {
            if (m_documentPane != null)
            {
                foreach (var error in errorList)
                    m_documentPane.ErrorCollector.RemoveError(error);
            }
            errorList.DisposeAll();
            errorList.Clear();
        }

        #endregion methods

        #region attach/detach
        /// <summary>
        /// Registers every stored error with the new pane's collector, property lists first and
        /// then entity errors.
        /// </summary>
        private void AttachToDocumentPane(DocumentPaneVM documentPane)
        {
            var docErrors = documentPane.ErrorCollector;
            foreach (var errorList in m_propertyErrors.Values)
                foreach (var error in errorList)
                    docErrors.AddError(error);

            foreach (var error in m_entityErrors)
                docErrors.AddError(error);
        }

        /// <summary>
        /// Mirror of AttachToDocumentPane, run while the old pane is still known so its collector
        /// can be emptied.
        /// </summary>
        private void DetachFromDocumentPane(DocumentPaneVM documentPane)
        {
            var docErrors = documentPane.ErrorCollector;
            foreach (var errorList in m_propertyErrors.Values)
                foreach (var error in errorList)
                    docErrors.RemoveError(error);

            foreach (var error in m_entityErrors)
                docErrors.RemoveError(error);
        }
        
        #endregion attach/detach
    }
}
