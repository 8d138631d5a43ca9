using System.Diagnostics;
using Microsoft.Win32;

namespace PelteRa.ViewModels.Services.Navigation;

/// <summary>
/// Registers PelteRa as the per-user handler of a URI scheme: Windows launches the registered
/// executable with the full url as its single argument. Per-user (HKCU) keeps the registration
/// free of elevation.
/// </summary>
public sealed class UriSchemeRegistration
{
    private const string COMMAND_SUBKEY = "shell\\open\\command";

    private readonly string m_scheme;

    /// <param name="scheme">
    /// The URI scheme, without "://"; when empty the default scheme is used.
    /// </param>
    public UriSchemeRegistration(string? scheme = null)
    {
        m_scheme = string.IsNullOrWhiteSpace(scheme) ? "peltera" : scheme;
    }

    /// <returns>
    /// Empty on success; otherwise the reason it failed — for the caller's log, not its UI.
    /// </returns>
    /// <remarks>
    /// The shell/open/command value is what Windows actually uses to launch a protocol
    /// activation; DefaultIcon and "URL Protocol" complete the conventional registration.
    /// </remarks>
    public string Register(string? executablePath = null)
    {
        var exe = executablePath ?? ExecutablePath();
        // An empty path would register a launch command with no executable, so it is refused up
        // front.
        if (exe.Length == 0)
        {
            return "the path of the running executable could not be determined";
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);

            key.SetValue(null, "URL:PelteRa Protocol");
            key.SetValue("URL Protocol", string.Empty);

            using (var icon = key.CreateSubKey("DefaultIcon"))
            {
                icon.SetValue(null, $"\"{exe}\",0");
            }

            using var command = key.CreateSubKey(COMMAND_SUBKEY);
            // Both paths are quoted so an executable or url containing spaces reaches the app as a
            // single argument.
            command.SetValue(null, $"\"{exe}\" \"%1\"");
            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Empty on success, otherwise the reason — see <see cref="Register"/>.</summary>
    public string Unregister()
    {
        // Absence is already the goal state; with throwOnMissingSubKey false this does not
        // throw for a scheme that was never registered.
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public string? RegisteredCommand()
    {
        try
        {
            // Only the command value is read; the icon and protocol marker are not checked.
            using var key = Registry.CurrentUser.OpenSubKey($"{KeyPath}\\{COMMAND_SUBKEY}");
            return key?.GetValue(null) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool IsRegisteredFor(string? executablePath = null)
    {
        var registered = RegisteredCommand();
        var exe = executablePath ?? ExecutablePath();

        // A substring test: an executable path that is contained in a longer registered path also
        // counts as registered.
        return registered is not null && exe.Length > 0 && registered.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }

    /// <remarks>
    /// Empty when the main module's file name is unavailable.
    /// </remarks>
    private static string ExecutablePath() => Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;

    private string KeyPath => $"Software\\Classes\\{m_scheme}";
}
