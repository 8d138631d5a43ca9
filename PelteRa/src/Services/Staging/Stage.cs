using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using PelteRa.Models.Projects;
using PelteRa.ViewModels;

namespace PelteRa.Services.Staging;

/// <summary>
/// Lays an exact workspace down before any capture or walkthrough starts, because a picture can only show
/// what the software says it is showing: if the window comes up at a size and position someone dragged it
/// to earlier, the numbers on an evidence frame are of that, and framing it afterwards cannot fix it.
/// The definition is data, not code, and copying one file is how these runs are reproduced.
///
/// Everything here is best-effort: a missing definition, an unknown document, a display at another scale
/// are all reported back and passed over, because a presentation concern has no business stopping the
/// application from starting.
/// </summary>
public static class Stage
{
	/// <summary>
	/// Serialized as is; changing member names changes the file format of existing stage files.
	/// </summary>
	public sealed record Definition(
		Geometry Window,
		string? DockLayout,
		double DpiScale,
		string? Note);

	public sealed record Geometry(double Left, double Top, double Width, double Height, bool Maximized);

	public static string? ApplyPath { get; set; }

	public static string? CapturePath { get; set; }

	public static bool IsApplied => Applied is not null;

	public static Definition? Applied { get; private set; }

	private static JsonSerializerOptions Options { get; } = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	public static string? Load()
	{
		// No path means no staging; null tells the caller there is nothing to report.
		if (ApplyPath is null) return null;

		try
		{
			var definition = JsonSerializer.Deserialize<Definition>(File.ReadAllText(ApplyPath), Options);
			// A JSON "null" document deserializes to null and is reported instead of applied.
			if (definition is null)
			{
				return $"Stage '{ApplyPath}' is empty.";
			}

			// Set only on success, so IsApplied stays false after any failure.
			Applied = definition;

			// A staged run must never be what writes one of the user's settings files.
			Models.UserSettings.Implementation.ProjectUserSettings.SuppressSaving = true;
			return $"Stage '{ApplyPath}' loaded.";
		}
		catch (Exception ex)
		{
			// Not swallowed: the caller is told, and the application still comes up.
			return $"Stage '{ApplyPath}' could not be read ({ex.GetType().Name}: {ex.Message}); the application starts with the layout it would have used anyway.";
		}
	}

	/// <summary>
	/// Moves and sizes the window to the staged rectangle, or returns null when there is nothing to stage.
	/// A display at a different scale than the one the definition was captured at is reported, not corrected:
	/// the values are device-independent pixels and a quiet resize would lie in a different way.
	/// </summary>
	public static string? ApplyGeometry(Window? window)
	{
		if (window is null || Applied is null) return null;

		var geometry = Applied.Window;

		// Maximized after the rectangle is placed, so that "restore" later goes back to the staged rectangle
		// rather than to whatever the shell picked on its own.
		window.WindowState = WindowState.Normal;
		// Set while Normal, so the values become the restore bounds.
		window.Left = geometry.Left;
		window.Top = geometry.Top;
		window.Width = geometry.Width;
		window.Height = geometry.Height;

		if (geometry.Maximized)
		{
			window.WindowState = WindowState.Maximized;
		}

		// Reported even though the rectangle has been applied anyway.
		return DpiWarning(window);
	}

	/// <summary>
	/// Saves the present layout as the next run's starting point. The window rectangle is taken from
	/// <see cref="Window.RestoreBounds"/> when the window is maximized, because <see cref="Window.Width"/>
	/// then describes the monitor rather than where the window goes when it is put back.
	/// </summary>
	public static string? Capture(Window? window, string? dockLayoutXml, string? note = null)
	{
		if (CapturePath is null || window is null) return null;

		try
		{
			var maximized = window.WindowState == WindowState.Maximized;
			// For example, a window maximized from 800x600 at (100,50) saves (100,50,800,600) with
			// Maximized true.
			var bounds = maximized ? window.RestoreBounds : new Rect(window.Left, window.Top, window.Width, window.Height);

			var definition = new Definition(
				new Geometry(bounds.Left, bounds.Top, bounds.Width, bounds.Height, maximized),
				dockLayoutXml,
				ScaleOf(window),
				note);

			// GetDirectoryName is empty for a bare file name, which means the current directory
			// and needs no creation.
			var folder = Path.GetDirectoryName(CapturePath);
			if (!string.IsNullOrEmpty(folder))
			{
				Directory.CreateDirectory(folder);
			}

			File.WriteAllText(CapturePath, JsonSerializer.Serialize(definition, Options));
			return $"Stage captured to '{CapturePath}'.";
		}
		catch (Exception ex)
		{
			return $"Stage could not be captured to '{CapturePath}' ({ex.GetType().Name}: {ex.Message}).";
		}
	}

	/// <summary>The documents to open once the workspace is ready.</summary>
	public static IReadOnlyList<string> DocumentsToOpen { get; set; } = [];

	/// <summary>
	/// Opens each named document through <see cref="WorkspaceVM.OpenDocument"/>, exactly as a double-click
	/// in the project tree does, so the run exercises the real open paths rather than simulated ones.
	/// A name that matches no file is reported in the return, not skipped quietly.
	/// </summary>
	public static string? OpenDocuments(WorkspaceVM? workspace)
	{
		// Needs an open project; without one nothing is opened and null is returned.
		if (DocumentsToOpen.Count == 0 || workspace?.CurrentProject is null) return null;

		var opened = new List<string>();
		var missing = new List<string>();
		Models.Common.Documents.IDocument? last = null;

		foreach (var name in DocumentsToOpen)
		{
			var file = Find(workspace.CurrentProject, name);
			var document = file?.Document;
			// Documents that exist but are not openable count as missing.
			if (document is null || file is not { IsDocumentOpenable: true })
			{
				missing.Add(name);
				continue;
			}

			workspace.OpenDocument(document);
			opened.Add(file.ProjectRelativePath);
			last = document;
		}

		// Whatever was named last is what the walkthrough is about, so that is the one left on top.
		if (last is not null)
		{
			// Opening again brings an already open document to the front.
			workspace.OpenDocument(last);
		}

		var summary = $"Stage opened {opened.Count} document(s): {string.Join(", ", opened)}.";
		return missing.Count == 0 ? summary : $"{summary} NOT FOUND: {string.Join(", ", missing)}.";
	}

	/// <summary>
	/// The first match in tree order wins: the full relative path, then the bare file name, then a
	/// path suffix on a folder boundary, all case-insensitive.
	/// </summary>
	private static IFile? Find(IProjectItemContainer container, string wanted)
	{
		var normalized = wanted.Replace('\\', '/').Trim();

		foreach (var file in EnumerateFiles(container))
		{
			var path = file.ProjectRelativePath.Replace('\\', '/');
			if (string.Equals(path, normalized, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(file.Name, normalized, StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith("/" + normalized, StringComparison.OrdinalIgnoreCase))
			{
				return file;
			}
		}

		return null;
	}

	private static IEnumerable<IFile> EnumerateFiles(IProjectItemContainer container)
	{
		foreach (var item in container.Items)
		{
			if (item is IFile file)
			{
				yield return file;
			}
			else if (item is IProjectItemContainer nested)
			{
				foreach (var inner in EnumerateFiles(nested))
				{
					yield return inner;
				}
			}
		}
	}

	private static string? DpiWarning(Window window)
	{
		if (Applied is null) return null;

		var current = ScaleOf(window);
		// Tolerance absorbs floating rounding between 1.25 and a computed 1.2500001.
		if (Math.Abs(current - Applied.DpiScale) < 0.001) return null;

		return $"Stage '{ApplyPath}' was captured at {Applied.DpiScale:0.##}x scaling and this display is at {current:0.##}x. " +
			$"Every coordinate recorded against it will be off by that ratio.";
	}

	private static double ScaleOf(Window window)
	{
		var source = PresentationSource.FromVisual(window);
		// Before the window has a presentation source, the DPI is read from the visual instead.
		if (source is null) return VisualTreeHelper.GetDpi(window).DpiScaleX;

		return source.CompositionTarget?.TransformToDevice.M11 ?? 1d;
	}
}
