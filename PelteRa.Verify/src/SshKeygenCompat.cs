/*
 * Emulates the `ssh-keygen -Y` subcommands that git calls through gpg.ssh.program. Run splits the
 * arguments into flags with values and positional arguments, then picks the namespace (default
 * "git") and the time at which keys are judged. It then dispatches to signing, principal lookup,
 * verification or parse-only checking. Signing takes its key from KeyOverride or the enrolled
 * SigningIdentity. Lookup and verification filter the parsed allowed_signers entries by key or
 * principal, namespace and validity window. Each mode prints its message to output and returns 0
 * for success or 1 for failure; a missing required flag throws instead.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Identity;

namespace PelteRa.Verify;

/// <summary>The slice of <c>ssh-keygen</c>'s interface that <c>gpg.ssh.program</c> uses: it signs with this computer's enrolled key and verifies
/// against the project's <c>allowed_signers</c>. Only <b>sshsig</b> signatures are handled.</summary>
public static class SshKeygenCompat
{
    /// <summary>Signing key source, for tests that must not touch the enrolled identity.</summary>
    public static Func<ECDsa>? KeyOverride { get; set; }

    /// <summary>Passphrase prompt, for a key enrolled at the passphrase tier; returns <see langword="null"/> when cancelled.</summary>
    public static Func<string, string?>? PassphrasePrompt { get; set; }

    /// <summary>Whether <paramref name="args"/> addresses <c>ssh-keygen -Y</c> rather than the PelteRa verifier.</summary>
    public static bool IsKeygenInvocation(string[] args) => args.Length >= 2 && args[0] == "-Y";

    /// <summary>Run one <c>ssh-keygen -Y</c> invocation; messages and results go to <paramref name="output"/>.</summary>
    public static int Run(string[] args, TextWriter output, TextReader stdin)
    {
        var verb = args[1];
        var named = new Dictionary<string, string>();
        var positional = new List<string>();
        for (var i = 2; i < args.Length; i++)
        {
            // A two-character flag such as -f takes the following argument as its value. Longer
            // arguments such as -Overify-time=… stay positional, and so does a trailing flag with
            // nothing after it. If a flag is repeated, its last value wins.
            if (args[i].StartsWith("-", StringComparison.Ordinal) && args[i].Length == 2 && i + 1 < args.Length)
                named[args[i]] = args[++i];
            else
                positional.Add(args[i]);
        }
        // With no -n given, the namespace defaults to "git", so signatures made for another
        // namespace fail to match.
        var ns = named.TryGetValue("-n", out var n) ? n : "git";
        // git passes the signature's time as -Overify-time=; like ssh-keygen, each key's validity window is judged at it, else at now.
        var at = positional.Where(a => a.StartsWith("-Overify-time=", StringComparison.Ordinal))
            .Select(a => (DateTimeOffset?)ParseTime(a["-Overify-time=".Length..])).FirstOrDefault() ?? DateTimeOffset.Now;

        switch (verb)
        {
            case "sign":
                return Sign(positional, ns, output);
            case "find-principals":
                // named["-f"] and named["-s"] throw KeyNotFoundException when the flag is absent;
                // Program.Run turns that into exit code 2.
                return FindPrincipals(named["-f"], named["-s"], ns, at, output);
            case "verify":
                return Verify(named["-f"], named["-I"], named["-s"], ns, at, stdin, output);
            case "check-novalidate":
                // Only checks that the signature parses and carries the requested namespace; no
                // key or principal is checked.
                if (SshSignature.TryParse(File.ReadAllText(named["-s"])) is not { } signature || signature.Namespace != ns)
                    return Fail(output, "Could not parse the signature");
                return Ok(output, "Good signature (not validated)");
            default:
                return Fail(output, "unsupported ssh-keygen mode '" + verb + "'");
        }
    }

    private static int Sign(List<string> files, string ns, TextWriter output)
    {
        if (files.Count == 0)
            return Fail(output, "nothing to sign");
        // One key is opened for all files, so a passphrase is asked at most once per invocation.
        // Each file's signature goes to the same path plus ".sig", replacing any earlier one.
        using var key = OpenSigningKey();
        foreach (var file in files)
        {
            var message = File.ReadAllBytes(file);
            File.WriteAllText(file + ".sig", SshSignature.Sign(key, message, ns));
        }
        return 0;
    }

    private static int FindPrincipals(string allowedSigners, string sigFile, string ns, DateTimeOffset at, TextWriter output)
    {
        if (SshSignature.TryParse(File.ReadAllText(sigFile)) is not { } signature)
            return Fail(output, "Could not parse the signature");
        // Principals are matched by comparing the base64 of the public key embedded in the
        // signature with each entry's key field. Distinct collapses a principal listed on several
        // lines with the same key.
        var wanted = Convert.ToBase64String(signature.PublicKeyBlob);
        var principals = ReadAllowedSigners(allowedSigners)
            .Where(e => e.KeyBase64 == wanted && e.AllowsNamespace(ns) && e.ValidAt(at))
            .Select(e => e.Principal)
            .Distinct()
            .ToList();
        if (principals.Count == 0)
            return Fail(output, "No principal matched.");
        foreach (var principal in principals)
            output.WriteLine(principal);
        return 0;
    }

    private static int Verify(string allowedSigners, string principal, string sigFile, string ns, DateTimeOffset at, TextReader stdin, TextWriter output)
    {
        var sigBlock = File.ReadAllText(sigFile);
        if (SshSignature.TryParse(sigBlock) == null)
            return Fail(output, "Could not parse the signature");
        // The signed message arrives on stdin, read as raw bytes by ReadAll.
        var message = ReadAll(stdin);

        // Every entry for the principal that allows this namespace and is valid at the given time
        // is tried in turn, so a principal with several keys passes if any one of them verifies.
        foreach (var entry in ReadAllowedSigners(allowedSigners)
            .Where(e => e.Principal == principal && e.AllowsNamespace(ns) && e.ValidAt(at)))
        {
            using var key = SshSignature.ImportPublicKeyBlob(Convert.FromBase64String(entry.KeyBase64));
            if (SshSignature.Verify(key, message, sigBlock, ns))
                return Ok(output, $"Good \"{ns}\" signature for {principal} with ECDSA key SHA256:{Fingerprint(entry.KeyBase64)}");
        }
        return Fail(output, $"Could not verify signature for {principal}.");
    }

    private static ECDsa OpenSigningKey()
    {
        // A set KeyOverride takes precedence over the enrolled identity entirely.
        if (KeyOverride != null)
            return KeyOverride();
        var id = SigningIdentity.Load()
            ?? throw new InvalidOperationException("No signing identity is enrolled on this computer (PelteRa: Help > Signing identity).");
        switch (id.Tier)
        {
            case ESigningTier.LocalPassphrase:
                // The prompt callback returns null on cancel, which aborts signing with an
                // exception rather than signing with an empty passphrase.
                var passphrase = (PassphrasePrompt ?? ConsolePassphrase)("Passphrase for the signing key of " + id.DisplayName + ": ")
                    ?? throw new InvalidOperationException("Signing cancelled.");
                return LocalPassphraseKeyStore.Open(id.KeyReference, passphrase);
            case ESigningTier.DpapiCng:
            case ESigningTier.TpmHello:
                // These tiers keep the key in the Windows key store, so on any other platform
                // signing stops here.
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException("This signing tier needs Windows.");
                return CngKeyStore.Open(id.KeyReference, id.Tier);
            default:
                throw new InvalidOperationException($"Signing tier {id.Tier} cannot sign from the command line.");
        }
    }

    private static string? ConsolePassphrase(string prompt)
    {
        // The prompt goes to stderr, leaving output free for ssh-keygen's results.
        Console.Error.Write(prompt);
        var sb = new StringBuilder();
        while (true)
        {
            // intercept: true keeps typed characters off the screen. Keys with no character, such
            // as arrows or function keys, give '\0' and are skipped.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) { Console.Error.WriteLine(); return sb.ToString(); }
            if (key.Key == ConsoleKey.Escape) { Console.Error.WriteLine(); return null; }
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            if (key.KeyChar != '\0') sb.Append(key.KeyChar);
        }
    }

    /// <summary>Entries of an <c>allowed_signers</c> file: <c>principal [options] type base64 [comment]</c>, one per line.</summary>
    public static IReadOnlyList<AllowedSigner> ReadAllowedSigners(string path)
    {
        var entries = new List<AllowedSigner>();
        foreach (var line in File.ReadAllLines(path))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
            var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) continue;
            // The key type is the first field after the principal that names one (options never do).
            var keyTypeIndex = Array.FindIndex(parts, 1, p => p.StartsWith("ssh-", StringComparison.Ordinal)
                || p.StartsWith("ecdsa-", StringComparison.Ordinal) || p.StartsWith("sk-", StringComparison.Ordinal));
            // A result of -1 means no key type was found. The key type also needs a base64 field
            // after it, or the line is skipped. Example: `alice namespaces="git" ssh-ed25519 AAAA`
            // gives key type index 2 and options `namespaces="git"`.
            if (keyTypeIndex < 1 || keyTypeIndex + 1 >= parts.Length) continue;
            var options = string.Join(" ", parts.Skip(1).Take(keyTypeIndex - 1));
            entries.Add(new AllowedSigner(parts[0], options, parts[keyTypeIndex], parts[keyTypeIndex + 1]));
        }
        return entries;
    }

    /// <summary>
    /// Matches ssh-keygen's SHA256: fingerprint form, which is the base64 of the SHA-256 of the
    /// decoded key blob with the '=' padding removed.
    /// </summary>
    private static string Fingerprint(string keyBase64) =>
        Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(keyBase64))).TrimEnd('=');

    private static byte[] ReadAll(TextReader reader)
    {
        // Real stdin is copied as raw bytes, so the signed message is not altered by text
        // decoding. Any other reader is re-encoded as UTF-8.
        if (reader == Console.In)
        {
            using var stdin = Console.OpenStandardInput();
            using var copy = new MemoryStream();
            stdin.CopyTo(copy);
            return copy.ToArray();
        }
        return Encoding.UTF8.GetBytes(reader.ReadToEnd());
    }

    /// <summary>ssh-keygen's time form, <c>YYYYMMDD[HHMM[SS]]</c>: UTC with a trailing Z, local time without.</summary>
    private static DateTimeOffset ParseTime(string s) =>
        DateTimeOffset.ParseExact(s.TrimEnd('Z', 'z'), ["yyyyMMdd", "yyyyMMddHHmm", "yyyyMMddHHmmss"], CultureInfo.InvariantCulture,
            s.EndsWith('Z') || s.EndsWith('z') ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal);

    private static int Ok(TextWriter output, string message) { output.WriteLine(message); return 0; }
    /// <summary>
    /// Failures also go to output with exit code 1, which git treats as a failed signature
    /// operation.
    /// </summary>
    private static int Fail(TextWriter output, string message) { output.WriteLine(message); return 1; }

    public sealed record AllowedSigner(string Principal, string Options, string KeyType, string KeyBase64)
    {
        public bool AllowsNamespace(string ns)
        {
            // With no namespaces option, the entry allows every namespace. Otherwise the quoted
            // value is split on commas, and "*" acts as a wildcard. For example,
            // namespaces="git,file" allows "git" but not "mail". An unclosed quote takes the rest
            // of the options.
            var m = Options.IndexOf("namespaces=\"", StringComparison.OrdinalIgnoreCase);
            if (m < 0) return true;
            var start = m + "namespaces=\"".Length;
            var end = Options.IndexOf('"', start);
            var list = (end < 0 ? Options[start..] : Options[start..end]).Split(',');
            return list.Select(s => s.Trim()).Any(s => s == ns || s == "*");
        }

        /// <summary>Whether <paramref name="at"/> lies within the entry's valid-after/valid-before window, both ends included.</summary>
        public bool ValidAt(DateTimeOffset at) =>
            !(Bound("valid-after") is { } after && at < after) && !(Bound("valid-before") is { } before && at > before);

        /// <summary>
        /// The option must start the options or follow a comma. The quote is optional, and only
        /// digits plus an optional Z are captured and parsed by ParseTime. If the option is absent,
        /// the result is null and that side of the window is open.
        /// </summary>
        private DateTimeOffset? Bound(string option) =>
            Regex.Match(Options, "(?:^|,)" + option + "=\"?([0-9]+[Zz]?)", RegexOptions.IgnoreCase) is { Success: true } m ? ParseTime(m.Groups[1].Value) : null;
    }
}
