namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
/// A file type this build does not edit. Standalone SafeFIT / SafeFMEA / SafeTree *documents*
/// have been retired in favour of the unified .strdoc workspace, but real projects still contain
/// the old artefacts and the tools can still create them. Instead of bouncing them to Notepad the
/// new shell says what they used to be and hands them to whatever application still handles them.
/// </summary>
/// <param name="Extension">Including the leading dot, e.g. ".sfit".</param>
/// <param name="DisplayName">Human name of the document type.</param>
/// <param name="ApplicationName">Friendly name of the shipped application that opens it.</param>
public sealed record LegacyArtefact(string Extension, string DisplayName, string ApplicationName);
