using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteRa.Models.Projects;
using Utilities.DotNet.Services;

namespace PelteRa.Models.Components.StructuredDocuments.Templates.Implementation
{
    /// <summary>
    /// Resolves the available structured-document templates for a project.
    /// </summary>
    public sealed class StructuredDocumentTemplateResolver : AutoRegisteredGlobalService<IStructuredDocumentTemplateResolver>, IStructuredDocumentTemplateResolver
    {
        /// <summary>
        /// File extension used for structured-document templates (.strdoctemplate).
        /// </summary>
        public const string TEMPLATE_FILE_EXTENSION = ".strdoctemplate";

        // Relative to the project's root folder
        private const string PROJECT_TEMPLATES_DIRNAME = ".templates";

        // Per-user folders below the ApplicationData root
        private const string APP_DATA_SUBDIRECTORY_NAME = "PelteRa";
        private const string USER_TEMPLATES_DIRNAME = "Templates";

        /// <inheritdoc />
        public IReadOnlyList<IStructuredDocumentTemplate> ResolveTemplates(IProject project)
        {
            // Names are compared case-insensitively, so 'Safety' and 'SAFETY' count as the same
            // template.
            var byName = new Dictionary<string, IStructuredDocumentTemplate>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<IStructuredDocumentTemplate>();

            void AddIfNew(IStructuredDocumentTemplate template)
            {
                // First come, first served - earlier sources win name conflicts.
                if (byName.TryAdd(template.Name, template))
                {
                    ordered.Add(template);
                }
            }

            // 1) Built-in, unconditional.
            AddIfNew(new BuiltInStructuredDocumentTemplate());

            // 2) Project-local templates (shipped with / committed alongside the project).
            foreach (var file in FilesIn(ProjectTemplatesFolder(project)))
            {
                // Project templates are added before user templates, so a project template wins a
                // name clash with a user template.
                AddIfNew(new FileStructuredDocumentTemplate(file, EStructuredDocumentTemplateOrigin.Project));
            }

            // 3) Per-user templates.
            foreach (var file in FilesIn(UserTemplatesFolder()))
            {
                AddIfNew(new FileStructuredDocumentTemplate(file, EStructuredDocumentTemplateOrigin.User));
            }

            // The order of the list is the order in which templates were added: built-in first,
            // then project files, then user files.
            return ordered;
        }

        /// <summary>
        /// Project-local templates directory: <c>&lt;Project root&gt;/.templates/</c>.
        /// </summary>
        public static string ProjectTemplatesFolder(IProject project) => Path.Combine(project.ContainerFullPath, PROJECT_TEMPLATES_DIRNAME);

        /// <summary>
        /// Per-user templates directory: <c>%APPDATA%\PelteRa\Templates\</c>.
        /// </summary>
        public static string UserTemplatesFolder() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP_DATA_SUBDIRECTORY_NAME, USER_TEMPLATES_DIRNAME);

        private static IEnumerable<string> FilesIn(string folder)
        {
            // A missing folder gives no templates instead of an error.
            if (!Directory.Exists(folder))
            {
                return Array.Empty<string>();
            }

            try
            {
                // Enumeration is lazy, so an IOException raised while the files are being iterated
                // is not caught here. Sorting by path gives a stable order, which decides the
                // winner when two files in one folder share a name.
                return Directory.EnumerateFiles(folder, $"*{TEMPLATE_FILE_EXTENSION}")
                    .OrderBy(static p => p, StringComparer.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                // Defensive - never let a bad folder break template resolution.
                return Array.Empty<string>();
            }
        }
    }
}
