/*
 * Immutable verdict for one commit: sha, time, author, summary, path, outcome, reason.
 */
namespace PelteRa.Services.Governance;

public sealed record ReceiptVerdict( string Sha, DateTimeOffset WhenUtc, string Author, string Summary, string Path, bool Ok, string Reason );
