/*
 * Keeps the tabular-view layout of one structured document in memory and round-trips it through an
 * XML file named after the document id, which the owning project settings open and store. The
 * constructor reads that file once. The Remember methods then keep at most one of a shared view
 * name, a user view name or a custom column set, and SaveUserView and RemoveUserView edit the list
 * of named user views. Nothing is written until Save rebuilds the whole XML from the current state
 * and hands it to the owner. A width that cannot be parsed is held as NaN and written back as 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace PelteRa.Models.UserSettings.Components.StructuredDocuments.Implementation
{
    /// <summary>Tabular-view column layout of one structured document:
    /// the name or custom column widths last shown in the grid, plus saved user
    /// views.</summary>
    public sealed class StructuredDocumentUserSettings : IStructuredDocumentUserSettings
    {
        private const string ROOT_TAGNAME = "StructuredDocumentSettings";
        private const string TABULAR_VIEW_TAGNAME = "TabularView";
        private const string LAST_VIEW_TAGNAME = "LastTabularViewConfig";
        private const string VIEW_CONFIG_TAGNAME = "TabularViewConfig";
        private const string ATTRIBUTE_TAGNAME = "Attribute";
        private const string NAME_ATTRNAME = "name";
        private const string WIDTH_ATTRNAME = "width";
        /// <summary>
        /// The prefixes let one last-view attribute tell shared from user views; for example,
        /// "S:Default" loads as LastViewName "Default" and "U:Default" as LastUserViewName
        /// "Default".
        /// </summary>
        private const string SHARED_VIEW_PREFIX = "S:";
        private const string USER_VIEW_PREFIX = "U:";

        /// <summary>
        /// The remembered custom column set, in grid order; an empty list means none is remembered.
        /// </summary>
        private readonly List<(string Name, double Width)> m_customColumns = new List<(string Name, double Width)>();
        private readonly List<UserViewInfo> m_userViews = new List<UserViewInfo>();
        private readonly Guid m_documentId;
        private readonly PelteRa.Models.UserSettings.Implementation.ProjectUserSettings m_owner;

        /// <inheritdoc/>
        public string? LastViewName { get; private set; }

        /// <inheritdoc/>
        public string? LastUserViewName { get; private set; }

        /// <inheritdoc/>
        public IReadOnlyList<(string Name, double Width)> CustomColumns => m_customColumns;

        /// <inheritdoc/>
        public IReadOnlyList<UserViewInfo> UserViews => m_userViews;

        /// <summary>Constructor</summary>
        /// <param name="documentId">Id of the structured document</param>
        /// <param name="owner">Project settings that load and store the document settings</param>
        public StructuredDocumentUserSettings(Guid documentId, PelteRa.Models.UserSettings.Implementation.ProjectUserSettings owner)
        {
            m_documentId = documentId;
            m_owner = owner;
            XDocument? doc = owner.OpenDocumentSettings(FileName);
            // If the file is missing or has no TabularView element, both last names stay null and
            // both lists stay empty.
            XElement? rootElement = doc?.Root?.Element(TABULAR_VIEW_TAGNAME);
            if (rootElement == null)
                return;
            string? lastViewName = (string?)rootElement.Element(LAST_VIEW_TAGNAME)?.Attribute(NAME_ATTRNAME);
            // A stored name with neither prefix is ignored, so neither last name is set.
            if (lastViewName != null && lastViewName.StartsWith(SHARED_VIEW_PREFIX, StringComparison.Ordinal))
                LastViewName = lastViewName.Substring(SHARED_VIEW_PREFIX.Length);
            else if (lastViewName != null && lastViewName.StartsWith(USER_VIEW_PREFIX, StringComparison.Ordinal))
                LastUserViewName = lastViewName.Substring(USER_VIEW_PREFIX.Length);
            foreach (XElement viewElement in rootElement.Elements(VIEW_CONFIG_TAGNAME))
            {
                string? viewName = (string?)viewElement.Attribute(NAME_ATTRNAME);
                List<(string Name, double Width)> columns = ReadColumns(viewElement);
                // An element with no name or an empty name holds custom columns, and several such
                // elements are joined in file order; named elements become user views in the order
                // they appear.
                if (string.IsNullOrEmpty(viewName))
                    m_customColumns.AddRange(columns);
                else
                    m_userViews.Add(new UserViewInfo(viewName, columns));
            }
        }

        /// <summary>
        /// The "D" format gives the hyphenated 36-character Guid, so each document id maps to its
        /// own file.
        /// </summary>
        private string FileName => $"{m_documentId.ToString("D")}.strdoc";

        /// <inheritdoc/>
        public void RememberSharedView(string viewName)
        {
            LastViewName = viewName;
            LastUserViewName = null;
            m_customColumns.Clear();
        }

        /// <inheritdoc/>
        public void RememberUserView(string viewName)
        {
            LastViewName = null;
            LastUserViewName = viewName;
            m_customColumns.Clear();
        }

        /// <inheritdoc/>
        public void RememberCustomColumns(IEnumerable<(string Name, double Width)> columns)
        {
            LastViewName = null;
            LastUserViewName = null;
            m_customColumns.Clear();
            m_customColumns.AddRange(columns);
        }

        /// <inheritdoc/>
        public void SaveUserView(string name, IEnumerable<(string Name, double Width)> columns)
        {
            UserViewInfo view = new UserViewInfo(name, columns.ToList());
            // Names are matched ordinally and case-sensitively; a match is replaced in place to
            // keep its list position, and a new name is appended at the end.
            var existing = m_userViews.FindIndex(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            if (existing >= 0)
                m_userViews[existing] = view;
            else
                m_userViews.Add(view);
        }

        /// <inheritdoc/>
        public void RemoveUserView(string name)
        {
            // Every view with this name is removed, and the remembered user view is cleared only
            // when it was the one removed.
            m_userViews.RemoveAll(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            if (LastUserViewName == name)
                LastUserViewName = null;
        }

        /// <inheritdoc/>
        public void Save()
        {
            XElement rootElement = new XElement(TABULAR_VIEW_TAGNAME);
            // A shared view name is written in preference to a user view name, although the
            // Remember methods never set both at once.
            if (LastViewName != null)
                rootElement.Add(new XElement(LAST_VIEW_TAGNAME,
                    new XAttribute(NAME_ATTRNAME, $"{SHARED_VIEW_PREFIX}{LastViewName}")));
            else if (LastUserViewName != null)
                rootElement.Add(new XElement(LAST_VIEW_TAGNAME,
                    new XAttribute(NAME_ATTRNAME, $"{USER_VIEW_PREFIX}{LastUserViewName}")));
            foreach (UserViewInfo view in m_userViews)
                rootElement.Add(ColumnsElement(view.Columns, view.Name));
            // Custom columns are written last and without a name so the constructor reads them
            // back as the custom set; an empty set writes no element.
            if (m_customColumns.Count > 0)
                rootElement.Add(ColumnsElement(m_customColumns, null));
            XDocument doc = new XDocument(new XElement(ROOT_TAGNAME, rootElement));
            m_owner.SaveDocumentSettings(FileName, doc);
        }

        /// <summary>
        /// A null name leaves out the name attribute, which marks the element as the custom column
        /// set.
        /// </summary>
        private static XElement ColumnsElement(IEnumerable<(string Name, double Width)> columns, string? name)
        {
            XElement configElement = new XElement(VIEW_CONFIG_TAGNAME);
            if (name != null)
                configElement.Add(new XAttribute(NAME_ATTRNAME, name));
            foreach ((string columnName, double width) in columns)
                configElement.Add(new XElement(ATTRIBUTE_TAGNAME,
                    new XAttribute(NAME_ATTRNAME, columnName),
                    new XAttribute(WIDTH_ATTRNAME, (double.IsNaN(width) ? 0d : width)
                        .ToString("F2", CultureInfo.InvariantCulture))));
            return configElement;
        }

        private static List<(string Name, double Width)> ReadColumns(XElement config)
        {
            List<(string Name, double Width)> columns = new List<(string Name, double Width)>();
            foreach (XElement colElement in config.Elements(ATTRIBUTE_TAGNAME))
            {
                string? colName = (string?)colElement.Attribute(NAME_ATTRNAME);
                // A column with no name is dropped, so it will not be saved again.
                if (string.IsNullOrEmpty(colName))
                    continue;
                // A missing or unparsable width becomes NaN; for example, "abc" reads as NaN and
                // is later saved as "0.00".
                double width = double.TryParse((string?)colElement.Attribute(WIDTH_ATTRNAME),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
                columns.Add((colName!, width));
            }
            return columns;
        }
    }
}
