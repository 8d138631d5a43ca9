/*
 * Represents a project subdirectory whose name is its directory name. Its paths and document
 * repository come from its container, so nested folders reach the repository of the outermost
 * container. Creating a folder makes a new directory and refuses an existing one; opening one
 * loads its contents from disk.
 */
using System;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.I18N;

namespace PelteRa.Models.Projects.Implementation
{
	internal sealed class Folder : ProjectItemContainer, IFolder
	{
		public override string Name
		{
			get => DirectoryName;
			set
			{
				// Both checks use ordinal equality, so a case-only rename such as 'docs' to 'Docs'
				// still reaches the disk.
				if(string.Equals(Name, value, StringComparison.Ordinal))
					return;

				var oldName = DirectoryName;
				if(oldName == value)
					return;

				RenameDirectory(Container, oldName, value);
				DirectoryName = value;

				OnPropertyChanged(nameof(Name));
				OnPropertyChanged(nameof(FullPath));
				OnPropertyChanged(nameof(ContainerFullPath));
			}
		}
		public override string FullPath => ContainerFullPath;
		public override string ProjectRelativePath => ContainerProjectRelativePath;
		/// <summary>
		/// The container must be set; a folder with a null Container throws when asked for its
		/// repository.
		/// </summary>
		public override IDocumentRepository DocumentRepository => Container.DocumentRepository;

		internal static Folder New(string name, IProjectItemContainer container, bool create)
		{
			return new Folder(name, container, create);
		}

		private protected override void RelocateInFilesystem(IProjectItemContainer oldContainer, IProjectItemContainer newContainer)
		{
			MoveDirectory(oldContainer, newContainer, DirectoryName);
		}

		/// <summary>
		/// Container is assigned before ContainerFullPath is read, since that path depends on it.
		/// </summary>
		private Folder(string name, IProjectItemContainer container, bool create)
			: base(name)
		{
			Container = container;

			if(create)
			{
				if(System.IO.Directory.Exists(ContainerFullPath))
					throw new ArgumentException(LibraryLocalizer.Localize($"Directory '{ContainerFullPath}' already exists."), nameof(name));

				System.IO.Directory.CreateDirectory(ContainerFullPath);
			}
			else
			{
				LoadFromFilesystem(ContainerFullPath);
			}
		}
	}
}
