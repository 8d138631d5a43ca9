using System.Diagnostics;

namespace PelteRa.Services.Git;

/// <summary>
/// Represents a detected external three-way merge tool (TortoiseGitMerge, KDiff3, Beyond Compare).
/// </summary>
/// <param name="Name">Display name of the tool.</param>
/// <param name="ExePath">Full path to the tool executable.</param>
/// <param name="ArgsTemplate">
/// Argument template. Placeholders recognized:
/// <c>%base</c>, <c>%mine</c>, <c>%theirs</c>, <c>%merged</c>.
/// </param>
public sealed record ExternalMergeTool(string Name, string ExePath, string ArgsTemplate);

/// <summary>
/// Detects and invokes external three-way merge tools on the local machine.
/// Probes well-known installation paths for TortoiseGitMerge, TortoiseMerge,
/// KDiff3, and Beyond Compare (BCompare).
/// </summary>
public static class ExternalMergeTools
{
	/// <summary>
	/// Scans well-known paths and returns the first supported merge tool found, or null.
	/// </summary>
	public static ExternalMergeTool? Detect()
	{
		return DetectAll().FirstOrDefault();
	}

	/// <summary>
	/// Scans well-known paths and returns all supported merge tools found on this machine.
	/// </summary>
	public static IReadOnlyList<ExternalMergeTool> DetectAll()
	{
		var results = new List<ExternalMergeTool>();

		foreach (var (name, paths, argsTemplate) in CANDIDATES)
		{
			// Candidate paths are tried in order, so the first existing location wins, e.g. a
			// 64-bit install before a 32-bit one.
			var exePath = paths.FirstOrDefault(File.Exists);
			if (exePath == null)
				continue;

			results.Add(new ExternalMergeTool(name, exePath, argsTemplate));
		}

		return results;
	}

	/// <summary>
	/// Invokes the external merge tool with the specified file paths and waits for exit.
	/// The merged output is written to <paramref name="mergedPath"/>.
	/// </summary>
	/// <returns>True when the tool exited and produced a non-empty, valid merge result.</returns>
	public static bool RunThreeWayMerge(ExternalMergeTool tool, string basePath, string minePath, string theirsPath, string mergedPath)
	{
		var args = BuildArguments(tool.ArgsTemplate, basePath, minePath, theirsPath, mergedPath);

		var psi = new ProcessStartInfo
		{
			FileName = tool.ExePath,
			Arguments = args,
			UseShellExecute = false,
		};

		// Process.Start can return null, and that case is reported as a failed merge.
		using var process = Process.Start(psi);
		if (process == null)
			return false;

		// Blocks until the tool closes, because the merged file is only final after the user
		// finishes.
		process.WaitForExit();

		if (!File.Exists(mergedPath))
			return false;

		var mergedContent = File.ReadAllText(mergedPath);
		// Success requires output and no leftover conflict markers; a tool that exits without
		// resolving everything counts as a failure.
		return mergedContent.Length > 0 && !mergedContent.Contains("<<<<<<<");
	}

	/// <summary>
	/// Builds the command-line argument string by substituting placeholders in
	/// <paramref name="template"/> with the given file paths.
	/// </summary>
	public static string BuildArguments(string template, string basePath, string minePath, string theirsPath, string mergedPath)
	{
		// Substitution is plain text replacement; the templates supply the quotes, so paths
		// containing spaces stay single arguments.
		return template
			.Replace("%base", basePath)
			.Replace("%mine", minePath)
			.Replace("%theirs", theirsPath)
			.Replace("%merged", mergedPath);
	}

	private static string ProgramFiles =>
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

	private static string ProgramFilesX86 =>
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

	private static string LocalAppData =>
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	/// <summary>
	/// List order is detection priority, and Detect returns the first entry found.
	/// </summary>
	private static readonly (string Name, string[] Paths, string ArgsTemplate)[] CANDIDATES =
	[
		("TortoiseGitMerge",
			[Path.Combine(ProgramFiles, "TortoiseGit", "bin", "TortoiseGitMerge.exe"),
				Path.Combine(ProgramFilesX86, "TortoiseGit", "bin", "TortoiseGitMerge.exe")],
			"/base:\"%base\" /mine:\"%mine\" /theirs:\"%theirs\" /merged:\"%merged\""),

		("TortoiseMerge",
			[Path.Combine(ProgramFiles, "TortoiseSVN", "bin", "TortoiseMerge.exe"),
				Path.Combine(ProgramFilesX86, "TortoiseSVN", "bin", "TortoiseMerge.exe")],
			"/base:\"%base\" /mine:\"%mine\" /theirs:\"%theirs\" /merged:\"%merged\""),

		("KDiff3",
			[Path.Combine(ProgramFiles, "KDiff3", "kdiff3.exe"),
				Path.Combine(ProgramFilesX86, "KDiff3", "kdiff3.exe")],
			"\"%base\" \"%mine\" \"%theirs\" -o \"%merged\""),

		("Beyond Compare",
			[Path.Combine(ProgramFiles, "Beyond Compare 5", "BComp.exe"),
				Path.Combine(ProgramFiles, "Beyond Compare 4", "BComp.exe"),
				Path.Combine(ProgramFilesX86, "Beyond Compare 4", "BComp.exe")],
			"\"%mine\" \"%theirs\" \"%base\" \"%merged\""),

		("P4Merge",
			[Path.Combine(ProgramFiles, "Perforce", "p4merge.exe")],
			"\"%base\" \"%mine\" \"%theirs\" \"%merged\""),

		("Visual Studio Code",
			[Path.Combine(LocalAppData, "Programs", "Microsoft VS Code", "Code.exe"),
				Path.Combine(ProgramFiles, "Microsoft VS Code", "Code.exe")],
			"--wait --merge \"%mine\" \"%theirs\" \"%base\" \"%merged\""),
	];
}
