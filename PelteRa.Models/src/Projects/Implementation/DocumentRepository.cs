/*
 * Keeps one registered file per document unique identifier and resolves links between documents
 * through it. RegisterDocumentFile first checks the duplicate table: once an identifier has
 * clashed, every further file with it is flagged and parked there. The first clash moves the
 * earlier file out of the main table, so neither document can be located. A successful
 * registration lets existing documents resolve links to the newcomer before the newcomer resolves
 * its own links through Locate.
 */
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Projects.Implementation
{
	public class DocumentRepository : IDocumentRepository, IGlobalLocater
	{
		public bool RegisterDocumentFile(IFile file)
		{
			IDocument document = file.Document;
			if (document == null)
				return false;

			Guid uniqueId = document.UniqueId;
			if (m_documentFilesWithSameId.TryGetValue(uniqueId, out IListEx<IFile> filesWithSameId))
			{
				(file as File)?.MarkAsNotUnique();
				filesWithSameId.Add(file);
				return false;
			}

			IFile existingFile = m_documentFiles.GetValueOrDefault(uniqueId);
			// Registering the same file twice changes nothing and still reports success.
			if (existingFile == file)
				return true;

			if (existingFile != null)
			{
				(existingFile as File)?.MarkAsNotUnique();
				(file as File)?.MarkAsNotUnique();
				UnregisterDocument(uniqueId);
				m_documentFilesWithSameId[uniqueId] = new ListEx<IFile>{ existingFile, file };
				return false;
			}

			// Other documents resolve to the target before it joins the table. Adding it before
			// ResolveAllGlobalRelations lets links that point back into the same document resolve
			// too.
			ResolveGlobalRelationsTo(document);
			m_documentFiles.Add(uniqueId, file);

			document.ResolveAllGlobalRelations(this);

			return true;
		}

		public bool UnregisterDocumentFile(IFile file)
		{
			IDocument document = file.Document;
			if (document == null)
				return false;

			document.DetachAllGlobalRelations();

			return UnregisterDocument(document.UniqueId);
		}

		public IIdentifiable Locate(GlobalId id)
		{
			ILocalLocater documentLocater = LocateDocument(id.RootId.UniqueId);
			return documentLocater?.Locate(id);
		}

		public IDocument LocateDocument(Guid documentId)
		{
			return m_documentFiles.GetValueOrDefault(documentId)?.Document;
		}

		private bool UnregisterDocument(Guid documentId)
		{
			if (!m_documentFiles.Remove(documentId))
				return false;

			DetachGlobalRelationsTo(documentId);
			return true;
		}

		private void ResolveGlobalRelationsTo(IDocument targetDocument)
		{
			foreach (IDocument document in m_documentFiles.Values.Select(f => f.Document))
				document?.ResolveGlobalRelationsTo(targetDocument);
		}

		private void DetachGlobalRelationsTo(Guid documentId)
		{
			foreach (IDocument document in m_documentFiles.Values.Select(f => f.Document))
				document?.DetachGlobalRelationsTo(documentId);
		}

		private readonly Dictionary<Guid, IFile> m_documentFiles = new Dictionary<Guid, IFile>();
		private readonly Dictionary<Guid, IListEx<IFile>> m_documentFilesWithSameId = new Dictionary<Guid, IListEx<IFile>>();
	}
}
