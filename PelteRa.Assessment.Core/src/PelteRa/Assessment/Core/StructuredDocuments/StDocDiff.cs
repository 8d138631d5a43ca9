/*
 * Declares two enums: diff operations and per-row change kinds.
 */
namespace PelteRa.Assessment.Core.StructuredDocuments;

public enum DiffOp { Equal, Insert, Delete }

public enum RowKind { Unchanged, Changed, Added, Removed }
