/*
 * Represents a project file that is also the root container of its tree. The base is built on the
 * project file's directory, and the project owns the document repository that its contents reach.
 * Construction either writes a new XML document with an empty Project root or loads an existing
 * one and checks its root name. It then loads the directory contents. Save writes the in-memory
 * XML back to the project file.
 */
using System.IO;
using System.Xml.Linq;
using PelteRa.Models.Common.Documents;
using Utilities.DotNet.Exceptions;

namespace PelteRa.Models.Projects.Implementation
{
	internal sealed class Project : ProjectItemContainer, IProject
	{
		private readonly string m_fileExtension;
		private readonly XDocument m_xmlDocument;
		private string m_fileName;
		private string m_description = string.Empty;
		private readonly DocumentRepository m_documentRepository = new DocumentRepository();

		internal Project(string fileFullPath, bool create)
			: base(Path.GetDirectoryName(fileFullPath))
		{
			// For 'C:\p\demo.proj', the name becomes 'demo' and the extension '.proj', so Name
			// exposes only 'demo'.
			m_fileName = Path.GetFileNameWithoutExtension(fileFullPath);
			m_fileExtension = Path.GetExtension(fileFullPath);

			if(create)
			{
				m_xmlDocument = CreateFile();
			}
			else
			{
				m_xmlDocument = LoadFile();
			}

			LoadFromFilesystem(ContainerFullPath);
		}

		public override string Name
		{
			get => m_fileName;
			// The extension is kept, so setting Name to 'new' renames 'demo.proj' to 'new.proj' in
			// the project's own directory.
			set
			{
				if(m_fileName == value)
					return;

				var oldName = FileNameWithExtension;
				// The disk is renamed first, so a rename that throws leaves the old name in place.
				RenameFile(this, oldName, value + m_fileExtension);
				m_fileName = value;

				OnPropertyChanged(nameof(FileNameWithExtension));
				OnPropertyChanged(nameof(FullPath));
				OnPropertyChanged(nameof(ProjectRelativePath));

				OnPropertyChanged(nameof(Name));
			}
		}
		/// <summary>
		/// User-supplied project description.
		/// </summary>
		public string Description
		{
			get => m_description;
			set
			{
				if(string.Equals(m_description, value, System.StringComparison.Ordinal))
					return;
				m_description = value;
				OnPropertyChanged(nameof(Description));
			}
		}

		public override string FullPath => CalculateFullPath(this, FileNameWithExtension);
		public override string ProjectRelativePath => FileNameWithExtension;
		public string FileNameWithExtension => m_fileName + m_fileExtension;
		public override IDocumentRepository DocumentRepository => m_documentRepository;

		public void Save()
		{
			m_xmlDocument.Save(FullPath);
		}

		private XDocument LoadFile()
		{
			XDocument doc = XDocument.Load(FullPath);
			// Only the root's local name is checked, so a Project root in any XML namespace is
			// accepted.
			if(doc.Root?.Name.LocalName != "Project")
				throw new FileProcessingException("Invalid project file", FullPath, 0);

			return doc;
		}
		private XDocument CreateFile()
		{
			// The file is written at once and replaces any file already at that path.
			XDocument doc = new XDocument(new XElement(XName.Get("Project")));
			doc.Save(FullPath);
			return doc;
		}
	}
}
