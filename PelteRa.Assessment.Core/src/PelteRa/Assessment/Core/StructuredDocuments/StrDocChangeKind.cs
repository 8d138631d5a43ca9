/*
 * Three change kinds: added, removed or changed.
 */
namespace PelteRa.Assessment.Core.StructuredDocuments;

public enum StrDocChangeKind { Added, Removed, Changed }
