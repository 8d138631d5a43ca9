namespace PelteRa.Services.Git;

/// <summary>
/// Describes a baseline label: its tag name, target commit, tagger and message.
/// </summary>
public record GitBaselineData(
	string TagName,
	string CommitSha,
	string TaggerName,
	DateTimeOffset TaggerDate,
	string Message);
