using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Shared JSON settings for tool argument parsing and result serialization.
/// </summary>
/// <remarks>
/// Besides the defaults, one thing is deliberate:
/// <list type="bullet">
/// <item><description><b>Named floating-point literals</b> (<c>NaN</c>, <c>Infinity</c>) are
/// accepted. Provenance confidence is <see cref="double.NaN"/> for "unrated";
/// <see cref="JsonSerializer"/> rejects those by
/// default, which made the whole <c>format_sfit</c> tool fail with a serialization error.</description></item>
/// </list>
/// </remarks>
internal static class ToolJson {
    /// <summary>
    /// These options are shared and read-only after creation. Adding a setting here changes parsing
    /// and output for every tool that uses them.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
}
