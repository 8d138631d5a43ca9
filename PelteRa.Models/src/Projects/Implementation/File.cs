/*
 * Represents one file in a project tree and owns the document loaded from it, tracking its
 * problems as issue entries. Construction either creates a structured document (blank or from a
 * template) or loads the file from disk. On success the file registers with its container's
 * document repository; a load failure becomes an error issue instead of an exception. The three
 * issue properties feed m_issues through OnIssueUpdated, and each change to that collection raises
 * IsDocumentOpenable. Renaming, moving and disposal keep the disk and the repository registration
 * in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using I18N.DotNet;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Implementation;
using PelteRa.Models.Components.StructuredDocuments.Templates;
using PelteRa.Models.Components.StructuredDocuments.Templates.Implementation;
using PelteRa.Models.I18N;
using PelteRa.Models.Issues;
using PelteRa.Models.Issues.Implementation;

namespace PelteRa.Models.Projects.Implementation
{
	internal sealed class File : ProjectItem, IFile
	{
		public override string Name
		{
			get => m_fileName;
			// Extension and FileType derive from the name, so a rename that changes the extension
			// can also change FileType, for example from StructuredDocument to Other.
			set
			{
				if(m_fileName == value)
					return;

				var oldFileName = m_fileName;
				// The disk is renamed first, so a move that throws leaves the old name in place.
				RenameFile(Container, oldFileName, value);
				m_fileName = value;

				OnPropertyChanged(nameof(ProjectRelativePath));

				OnPropertyChanged(nameof(Name));
				OnPropertyChanged(nameof(Extension));
				OnPropertyChanged(nameof(FileType));
				OnPropertyChanged(nameof(FullPath));
			}
		}
		public string Extension => Path.GetExtension(m_fileName);
		public IFile.EFileType FileType
		{
			get
			{
				// A name without an extension gives an empty string here and falls to Other.
				switch(Extension.ToLower())
				{
					case StructuredDocument.FILE_EXTENSION:
						return IFile.EFileType.StructuredDocument;

					default:
						return IFile.EFileType.Other;
				}
			}
		}
		/// <summary>
		/// Both paths are recomputed from Container on every read, so they follow moves without any
		/// stored path.
		/// </summary>
		public override string FullPath => CalculateFullPath(Container, m_fileName);
		public override string ProjectRelativePath => CalculateProjectRelativePath(Container, m_fileName);
		public IDocument Document => m_document;
		/// <summary>
		/// Load failures and duplicate identifiers are errors and block opening; repeated automatic
		/// identifiers are only warnings and do not.
		/// </summary>
		public bool IsDocumentOpenable => m_issues.All(i => i.Severity != EIssueSeverity.Error);
		private IIssueInfo LoadIssue
		{
			get => m_loadIssue;
			set
			{
				// Equals handles null, so assigning the current issue again, or null twice, raises
				// no events.
				if(Equals(m_loadIssue, value))
					return;

				// OnIssueUpdated removes the old entry and adds the new one, so m_issues holds at
				// most one issue from this property at a time.
				var oldIssue = LoadIssue;
				m_loadIssue = value;
				var newIssue = LoadIssue;

				OnIssueUpdated(oldIssue, newIssue);
				OnPropertyChanged(nameof(LoadIssue));
			}
		}
		private IIssueInfo IsNotUniqueIssue
		{
			get => m_isNotUniqueIssue;
			set
			{
				if(Equals(m_isNotUniqueIssue, value))
					return;

				var oldIssue = IsNotUniqueIssue;
				m_isNotUniqueIssue = value;
				var newIssue = IsNotUniqueIssue;

				OnIssueUpdated(oldIssue, newIssue);
				OnPropertyChanged(nameof(IsNotUniqueIssue));
			}
		}
		private IIssueInfo AutoIdIssue
		{
			get => m_autoIdIssue;
			set
			{
				if(Equals(m_autoIdIssue, value))
					return;

				var oldIssue = AutoIdIssue;
				m_autoIdIssue = value;
				var newIssue = AutoIdIssue;

				OnIssueUpdated(oldIssue, newIssue);
				OnPropertyChanged(nameof(AutoIdIssue));
			}
		}

		/// <summary>
		/// FileShare.Read lets other readers open the file at the same time but refuses writers
		/// while this stream is open.
		/// </summary>
		public Stream GetInputStream(bool asynchronous)
		{
			var options = FileOptions.SequentialScan;
			if(asynchronous)
				options |= FileOptions.Asynchronous;

			return new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, options);
		}
		/// <summary>
		/// FileMode.Create truncates an existing file or creates a new one, and FileShare.None
		/// blocks every other open until the stream is disposed.
		/// </summary>
		public Stream GetOutputStream(bool asynchronous)
		{
			var options = FileOptions.SequentialScan;
			if(asynchronous)
				options |= FileOptions.Asynchronous;

			return new FileStream(FullPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, options);
		}
		/// <summary>
		/// Documents other than the current one are ignored. The file unregisters while Document
		/// still returns the old document, so the repository can detach its links. The issue fields
		/// are then nulled directly after Clear, so no second removal or property event runs. The
		/// reload re-registers the file on success.
		/// </summary>
		public void DiscardDocument(IDocument document)
		{
			if(document != m_document)
				return;

			Container?.DocumentRepository.UnregisterDocumentFile(this);

			m_document = null;
			document.Dispose();
			m_issues.Clear();
			m_loadIssue = null;
			m_isNotUniqueIssue = null;
			m_autoIdIssue = null;

			LoadDocument();
		}

		internal static File LoadFrom(string fileName, IProjectItemContainer container)
		{
			return new File(fileName, container, false);
		}
		/// <summary>
		/// Only structured documents can be created. The extension is appended unless the name
		/// already ends with it.
		/// </summary>
		internal static File CreateNew(string fileName, IFile.EFileType fileType, IProjectItemContainer container)
		{
			string extension;
			switch(fileType)
			{
				case IFile.EFileType.StructuredDocument:
					extension = StructuredDocument.FILE_EXTENSION;
					break;

				default:
					throw new InvalidOperationException($"Cannot create a file with type '{fileType}'.");
			}

			if(!fileName.EndsWith(extension))
				fileName += extension;

			return new File(fileName, container, true);
		}
		/// <summary>
		/// Only the template base class accepted here can be passed to the template constructor,
		/// which takes that concrete type.
		/// </summary>
		internal static File CreateFromTemplate(string fileName, IStructuredDocumentTemplate template, IProjectItemContainer container)
		{
			if(template is not StructuredDocumentTemplateBase templateImpl)
				throw new ArgumentException("Unknown template implementation.", nameof(template));

			if(!fileName.EndsWith(StructuredDocument.FILE_EXTENSION))
				fileName += StructuredDocument.FILE_EXTENSION;

			return new File(fileName, container, templateImpl);
		}

		/// <summary>
		/// The duplicate-id error is created only once, and later calls keep it. Within this class,
		/// only DiscardDocument clears it.
		/// </summary>
		internal void MarkAsNotUnique()
		{
			if(IsNotUniqueIssue == null)
				IsNotUniqueIssue = new IssueInfo(EIssueSeverity.Error, LibraryLocalizer.Localize("The document has an identifier that is not unique in the project"), null, FileIssueKind.DUPLICATE_DOCUMENT_ID);
		}

		private protected override void RelocateInFilesystem(IProjectItemContainer oldContainer, IProjectItemContainer newContainer)
		{
			MoveFile(oldContainer, newContainer, m_fileName);
		}
		/// <summary>
		/// Moving between containers that share one repository keeps the registration. Otherwise
		/// the file leaves the old repository and joins the new one. A null side, as when a file is
		/// attached or detached, is skipped.
		/// </summary>
		private protected override void OnContainerChanged(IProjectItemContainer oldContainer, IProjectItemContainer newContainer)
		{
			if(oldContainer?.DocumentRepository == newContainer?.DocumentRepository)
				return;

			oldContainer?.DocumentRepository.UnregisterDocumentFile(this);
			newContainer?.DocumentRepository.RegisterDocumentFile(this);
		}
		/// <summary>
		/// Unregistering runs even when disposing is false; only disposing the document depends on
		/// it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			m_issues.CollectionChanged -= OnIssuesCollectionChangedEvent;
			Container?.DocumentRepository.UnregisterDocumentFile(this);

			if(disposing)
				m_document?.Dispose();

			m_document = null;

			base.Dispose(disposing);
		}

		/// <summary>
		/// Container is set before FullPath is read, since the path is computed from it. The
		/// collection handler is attached last, so issues set during construction raise no
		/// IsDocumentOpenable change.
		/// </summary>
		private File(string fileName, IProjectItemContainer parent, bool create)
		{
			m_fileName = fileName;
			Container = parent;

			if(create)
			{
				if(System.IO.File.Exists(FullPath))
					throw new ArgumentException(LibraryLocalizer.Localize($"File '{FullPath}' already exists."), nameof(fileName));

				switch(FileType)
				{
					case IFile.EFileType.StructuredDocument:
						m_document = StructuredDocument.CreateNew(this);
						LoadIssue = null;
						Container?.DocumentRepository.RegisterDocumentFile(this);
						break;

					default:
						throw new InvalidOperationException($"Cannot create a file with type '{FileType}'.");
				}
			}
			else
			{
				LoadDocument();
			}

			m_issues.CollectionChanged += OnIssuesCollectionChangedEvent;
		}
		private File(string fileName, IProjectItemContainer parent, StructuredDocumentTemplateBase template)
		{
			m_fileName = fileName;
			Container = parent;

			if(System.IO.File.Exists(FullPath))
				throw new ArgumentException(LibraryLocalizer.Localize($"File '{FullPath}' already exists."), nameof(fileName));

			m_document = StructuredDocument.CreateFromTemplate(this, template);
			LoadIssue = null;
			Container?.DocumentRepository.RegisterDocumentFile(this);
			m_issues.CollectionChanged += OnIssuesCollectionChangedEvent;
		}

		/// <summary>
		/// A file that is not a structured document loads nothing and gets no issue, leaving
		/// Document null. Any exception thrown inside the try, including one from registration,
		/// becomes a single LOAD_ERROR error issue.
		/// </summary>
		private void LoadDocument()
		{
			try
			{
				switch(FileType)
				{
					case IFile.EFileType.StructuredDocument:
						var structuredDocument = StructuredDocument.Load(this);
						m_document = structuredDocument;
						LoadIssue = null;
						AutoIdIssue = BuildAutoIdIssue(structuredDocument.AutoIdBackfill);
						Container?.DocumentRepository.RegisterDocumentFile(this);
						break;
				}
			}
			catch(Exception ex)
			{
				// The summary shows the innermost message, and the details list every message from
				// outer to inner, one per line. For example, 'Parse failed' wrapping 'Bad token'
				// gives a summary ending ': Bad token', with details 'Parse failed' then 'Bad
				// token'.
				LoadIssue = new IssueInfo(EIssueSeverity.Error, LibraryLocalizer.Localize("Error loading file") + ": " + RootCauseMessage(ex), GetFullExceptionMessage(ex), FileIssueKind.LOAD_ERROR);
			}
		}

		// A repeated automatic identifier is a warning, so the document stays openable.
		private static IIssueInfo BuildAutoIdIssue(AutoIdBackfillResult backfill)
		{
			// Null means no warning, and through the AutoIdIssue setter it also removes a warning
			// left by an earlier load.
			if(!backfill.HasDuplicates)
				return null;

			// Each duplicate gets one line naming its identifier, its definition's name and how
			// many items share it.
			var details = string.Join(Environment.NewLine, backfill.Duplicates.Select(d =>
				LibraryLocalizer.Localize($"'{d.Identifier}' ({d.Definition.Name}): {d.Count} items")));

			return new IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize("The document has repeated automatic identifiers"), details, FileIssueKind.DUPLICATE_AUTO_ID);
		}

		private static string RootCauseMessage(Exception ex)
		{
			var cause = ex;
			while(cause.InnerException != null)
				cause = cause.InnerException;

			return cause.Message;
		}
		private static string GetFullExceptionMessage(Exception ex)
		{
			var message = ex.Message;
			if(ex.InnerException != null)
				message += Environment.NewLine + GetFullExceptionMessage(ex.InnerException);

			return message;
		}
		private void OnIssueUpdated(IIssueInfo oldIssue, IIssueInfo newIssue)
		{
			if(oldIssue != null)
				m_issues.Remove(oldIssue);

			if(newIssue != null)
				m_issues.Add(newIssue);
		}
		private void OnIssuesCollectionChangedEvent(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			OnPropertyChanged(nameof(IsDocumentOpenable));
		}

		private IIssueInfo m_loadIssue;
		private IIssueInfo m_isNotUniqueIssue;
		private IIssueInfo m_autoIdIssue;
		private string m_fileName;
		private IDocument m_document;
	}
}
