namespace PelteRa.Assessment.Core.Governance;

/// <summary>An exemption / service-termination request. It passes through its own
/// request → grant → revoke-or-expire life cycle, and a specific waiver can be
/// adopted in a project file. Signed from the request onward, so a forged or
/// altered waiver cannot be adopted.
/// 예외 / 서비스 중단 요청. 자신만의 요청 → 승인 → 철회 또는 만료 라이프 사이클을 거치며,
/// 특정 waiver를 프로젝트 파일에 채택할 수 있다. 요청 시점부터 서명되므로 위조되거나 변경된
/// waiver는 채택할 수 없다.
///
/// 면제 / 서비스 종료 요청. 자체 요청 → 승인 → 취소 또는 만료 수명 주기를 거치며 특정 면제 요청을 프로젝트 파일에 적용할 수 있습니다.
/// 요청부터 서명되기 때문에 위조되거나 변경된 면제 요청은 적용할 수 없습니다.
/// </summary>
public sealed record Waiver(
    string Id,
    /// <summary>what is waived — a rule key or a vulnerability id (VULN-…) / 면제 대상 — 규칙 키 또는 취약점 ID (VULN-…)</summary>
    string Capability,
    /// <summary>how far it applies — a path prefix, or blank for the whole project
    /// / 어느 범위에 적용되는가 — 경로 접두사, 또는 프로젝트 전체를 의미하는 공백</summary>
    string? Scope,
    string RequesterId,
    string RequesterName,
    DateTimeOffset RequestedUtc,
    string Reason,
    /// <summary>narrow grant — the time bound / 제한 승인 — 기간 제한</summary>
    DateTimeOffset? ExpiresUtc,
    /// <summary>narrow grant — the count bound / 제한 승인 — 횟수 제한</summary>
    bool SingleUse,
    PolicySignature RequestSignature,
    EWaiverState State = EWaiverState.Pending,
    string? DeciderId = null,
    string? DeciderName = null,
    DateTimeOffset? DecidedUtc = null,
    string? DecisionReason = null,
    PolicySignature? DecisionSignature = null,
    string? RevokedBy = null,
    DateTimeOffset? RevokedUtc = null,
    string? RevocationReason = null,
    PolicySignature? RevocationSignature = null,
    DateTimeOffset? ConsumedUtc = null,
    string? ConsumedBy = null,
    string? ConsumedRecord = null)
{
    /// <summary>
    /// Human-readable summary only; it is not part of any signed payload, so its wording can change
    /// freely.
    /// </summary>
    public string Describe()
    {
        // SingleUse is checked first, so a single-use waiver reads "single use" even when it also
        // carries an expiry.
        var bound = SingleUse ? "single use"
            : ExpiresUtc is { } e ? $"valid until {e.ToUniversalTime():yyyy-MM-dd HH:mm} UTC"
            : "no bound";
        // The granter appears only once a decider name is set, so a pending waiver shows no
        // granter.
        var granter = DeciderName is null ? string.Empty : $", granted by {DeciderName}";
        return $"waiver {Id} ({Reason}){granter}, {bound}";
    }
}

/// <summary>Payloads and decisions over a <see cref="Waiver"/>. A waiver does not
/// weaken any defense — it is an exemption from a rule, recorded and signed.
/// <see cref="Waiver"/> 위의 payload와 판정. 면제는 어떤 방어도 약화시키지 않으며,
/// 규칙에 대한 기록·서명된 예외일 뿐이다. + <see cref="Waiver"/> 에 대한 페이로드와 판정입니다.
/// 면제는 어떤 방어 기능도 약화시키지 않으며, 규칙에 대해 기록되고 서명된 예외 사항입니다.
/// </summary>
public static class WaiverRules
{
    /// <summary>
    /// Field order and formatting are part of the signature: reordering, renaming the tag line or
    /// changing the "O" round-trip format invalidates every existing request signature. Null scope
    /// and expiry become empty lines so the line count stays fixed.
    /// </summary>
    public static string RequestPayload(Waiver w) => string.Join('\n',
        "waiver-request", w.Id, w.Capability, w.Scope ?? string.Empty,
        w.RequesterId, w.RequesterName, w.RequestedUtc.ToUniversalTime().ToString("O"),
        w.Reason,
        w.ExpiresUtc?.ToUniversalTime().ToString("O") ?? string.Empty,
        w.SingleUse ? "single-use" : "expiry");

    /// <summary>The decision binds the state to the fingerprint of the request, so a
    /// grant cannot be re-pointed at a different waiver.
    /// 판정은 상태를 요청의 지문에 바인딩하므로, 승인을 다른 waiver로 옮길 수 없다.
    /// 판정은 상태를 요청의 지문에 바인딩하므로 승인을 다른 waiver로 재지정할 수 없습니다.</summary>
    public static string DecisionPayload(Waiver w) => string.Join('\n',
        "waiver-decision", w.Id,
        Versioning.FileHash.Sha256(RequestPayload(w)),
        w.State.ToString(),
        w.DeciderId ?? string.Empty,
        w.DeciderName ?? string.Empty,
        w.DecidedUtc?.ToUniversalTime().ToString("O") ?? string.Empty,
        w.DecisionReason ?? string.Empty);

    /// <summary>
    /// The tag line differs from the request and decision payloads, so one signature can never
    /// verify as another kind.
    /// </summary>
    public static string RevocationPayload(Waiver w) => string.Join('\n',
        "waiver-revocation", w.Id, w.RevokedBy ?? string.Empty,
        w.RevokedUtc?.ToUniversalTime().ToString("O") ?? string.Empty,
        w.RevocationReason ?? string.Empty);

    /// <summary>A granted waiver whose expiry has passed is effectively expired —
    /// the stored state is not rewritten just because the clock moved.
    /// 만료 시각이 지난 Granted 상태의 waiver는 실질적으로 Expired이다. 시계가 흘렀다는
    /// 이유만으로 저장된 상태를 다시 쓰지는 않는다.
    /// 만료 시간이 지난 Granted waiver는 사실상 만료되며, 단순히 시계가 이동했다는 이유만으로 저장된 상태를 다시 쓰지는 않습니다.</summary>
    public static EWaiverState EffectiveState(Waiver w, DateTimeOffset nowUtc)
        => w.State == EWaiverState.Granted && w.ExpiresUtc is { } exp && nowUtc.ToUniversalTime() >= exp.ToUniversalTime()
            ? EWaiverState.Expired
            : w.State;

    /// <summary>
    /// Active means granted and not past expiry; pending, revoked and expired all count as
    /// inactive.
    /// </summary>
    public static bool IsActive(Waiver w, DateTimeOffset nowUtc)
        => EffectiveState(w, nowUtc) == EWaiverState.Granted;

    /// <summary>True when this waiver permits <paramref name="capability"/> by
    /// <paramref name="userId"/> at <paramref name="path"/>. Exact user, exact
    /// capability; the scope is optional — a waiver without one covers the whole project.
    /// 이 waiver가 <paramref name="userId"/> 사용자에게 <paramref name="path"/> 경로에서
    /// <paramref name="capability"/> 작업을 허용할 수 있으면 true다. 사용자는 정확히 일치해야 하고,
    /// capability도 정확히 일치해야 한다. 범위는 선택 사항이며, 범위가 없는 waiver는 프로젝트 전체에 적용된다.
    /// this waiver가 &lt;paramref name="path"/&gt;에서 &lt;paramref name="userId"/&gt;에 의한 &lt;paramref name="capability"/&gt;을(를) 허용하는 경우 true를 반환합니다. 
    /// 정확한 사용자, 정확한 기능; 범위는 선택 사항입니다. 범위가 없는 면제 범위는 전체 프로젝트를 다룹니다.</summary>
    public static bool Covers(Waiver w, string userId, string capability, string? path)
    {
        // The user id match ignores case, but the capability match below is exact and
        // case-sensitive.
        if (!string.Equals(w.RequesterId, userId, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(w.Capability, capability, StringComparison.Ordinal)) return false;

        // A waiver with no normalized scope covers the whole project, so a project-wide waiver
        // matches a check made at any path.
        var scope = ProjectPolicy.NormalizeScope(w.Scope);
        return scope is null || ProjectPolicy.ScopeCovers(scope, path);
    }

    /// <summary>
    /// The id is the UTC day plus four hex digits of a new GUID, e.g. "W-20240105-3fa9"; uniqueness
    /// within a day is not guaranteed.
    /// </summary>
    public static string NewId(DateTimeOffset nowUtc)
        => $"W-{nowUtc.ToUniversalTime():yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4]}";

    /// <summary>
    /// Never-ignore keeps null fields in the output, and enums are written by name, so the state
    /// reads "Granted" rather than a number.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public static string ToJson(Waiver w) => System.Text.Json.JsonSerializer.Serialize(w, Json);

    /// <returns>The decoded waiver, or <c>null</c> when the text is not one.</returns>
    public static Waiver? FromJson(string json)
    {
        try
        {
            var w = System.Text.Json.JsonSerializer.Deserialize<Waiver>(json, Json);
            // Text that parses but has an empty id or capability is treated as not a waiver. Null
            // or missing fields are not checked beyond these two.
            return w is { Id.Length: > 0, Capability.Length: > 0 } ? w : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
