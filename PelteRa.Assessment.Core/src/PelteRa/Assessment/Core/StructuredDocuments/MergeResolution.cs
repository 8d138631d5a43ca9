/*
 * Four ways to resolve a merge, with implicit values from zero.
 */
namespace PelteRa.Assessment.Core.StructuredDocuments;

public enum MergeResolution { Mine, Theirs, Base, Custom }
