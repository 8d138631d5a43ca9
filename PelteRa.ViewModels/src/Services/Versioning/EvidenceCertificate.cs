/*
 * Builds the three text documents of an evidence pack from values the caller passes in: a markdown
 * certificate, a plain-text README, and a plain-text activity log verification note. BuildMarkdown
 * appends its sections in a fixed order: header bullets, then the honesty section, then one
 * section per baseline (a verdict followed by a sign-off table), then the activity log section.
 * BuildReadme sets out the pack's files and the hashing rules for rechecking by hand, then
 * explains each assurance tier found among the approvals. Free text from manifests and approvals
 * goes through Line, and through Cell inside tables, before it is written. No state is shared
 * between calls; each method builds and returns a new string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using PelteRa.Assessment.Core.Versioning;
using PelteRa.ViewModels.Components.StructuredDocuments;

namespace PelteRa.ViewModels.Services.Versioning
{
   /// <summary>
   /// Renders an evidence pack's certificate - the human-readable record that leads every pack.
   ///
   /// This is pure rendering: it is handed everything it needs, reads nothing from disk, and is
   /// unit-testable without the filesystem, so what a reviewer reads out of a pack can be asserted
   /// directly rather than only seen happening.
   ///
   /// The certificate restates what the raw records say; it never restates them more confidently. A
   /// name on a sign-off is a claim recorded against content, exactly as PelteRa models it, so the
   /// certificate says so, and points at the raw baseline and chain records for anyone who wants to
   /// recompute the hashes themselves.
   /// </summary>
   public static class EvidenceCertificate
   {
      /// <summary>The paragraph carried wherever a sign-off is cited as identity evidence.</summary>
      public const string MOCK_SIGNING_CAVEAT = "These signatures are recorded locally against the signed contents. " +
         "They show that the contents have not changed since they were signed; they do not prove who signed them, " +
         "because no certificate or cryptographic identity is involved.";

      /// <summary>
      /// Caps how many failing files AppendVerdict lists by path. With 30 failures, 25 paths are
      /// listed and a closing line reports the remaining 5.
      /// </summary>
      private const int MAX_LISTED_FILES = 25;

      /// <summary>
      /// Produces the certificate markdown. The activity log figures are passed in, not computed
      /// here. Passing the same values to BuildActivityLogVerification keeps the certificate and
      /// verification.txt in agreement.
      /// </summary>
      public static string BuildMarkdown( string projectName, string exportedBy, DateTimeOffset exportedUtc,
         IReadOnlyList<EvidenceBaseline> baselines, bool wholeProject,
         int activityLogEntries, bool activityLogChainOk, int? activityLogBrokenAtSeq )
      {
         var sb = new StringBuilder();

         // The project name goes through Line, so a newline in it cannot end the heading and start
         // a new markdown block.
         sb.Append( "# Evidence pack — " ).AppendLine( Line( projectName ) ).AppendLine();
         // wholeProject only changes this wording. The baselines list is rendered as given in both
         // cases, so the caller decides what it holds.
         sb.AppendLine( wholeProject
            ? "This certificate covers every baseline recorded for the project below, and the project's activity log."
            : "This certificate covers one baseline of the project below, and the project's activity log." ).AppendLine();

         sb.Append( "- **Project:** " ).AppendLine( Line( projectName ) );
         // Uses the same FormatSignedOn as the sealed dates and sign-off table below, so every
         // time in the certificate has one format.
         sb.Append( "- **Produced:** " ).AppendLine( SignatureRowVM.FormatSignedOn( exportedUtc ) );
         // A null, empty or whitespace exportedBy shows as "(not recorded)" rather than leaving
         // the bullet blank.
         sb.Append( "- **Produced by:** " ).AppendLine( Line( OrUnknown( exportedBy ) ) );
         // Counts use the invariant culture, so digit grouping does not depend on the locale of
         // the machine producing the pack.
         sb.Append( "- **Baselines in this pack:** " ).AppendLine( baselines.Count.ToString( CultureInfo.InvariantCulture ) );
         sb.Append( "- **Activity log entries:** " ).AppendLine( activityLogEntries.ToString( CultureInfo.InvariantCulture ) );
         sb.AppendLine();

         // Reads the approvals of every baseline in the list, so the caveats that lead the
         // certificate cover the whole pack.
         AppendHonestySection( sb, baselines );

         AppendBaselines( sb, baselines );
         // Takes the same three activity log arguments as BuildActivityLogVerification, so both
         // describe the chain through AuditNarrator.
         AppendActivityLog( sb, activityLogEntries, activityLogChainOk, activityLogBrokenAtSeq );

         // Points the reader to README.txt, whose text comes from BuildReadme.
         sb.AppendLine( "## Checking this yourself" ).AppendLine();
         sb.AppendLine( "Nothing in this certificate has to be taken on trust. The pack carries the raw baseline " +
            "manifests and the raw activity log alongside it, and `README.txt` sets out how to recompute every " +
            "hash quoted here from the files themselves." ).AppendLine();

         return sb.ToString();
      }

      /// <summary>
      /// Produces README.txt in plain text. It takes no chain result, only the entry count; the
      /// verdict itself goes in verification.txt.
      /// </summary>
      public static string BuildReadme( string projectName, string exportedBy, DateTimeOffset exportedUtc,
         IReadOnlyList<EvidenceBaseline> baselines, bool wholeProject, int activityLogEntries )
      {
         var sb = new StringBuilder();

         sb.AppendLine( "PelteRa evidence pack" );
         sb.AppendLine( "=======================" );
         sb.AppendLine();
         sb.Append( "Project:   " ).AppendLine( Line( projectName ) );
         sb.Append( "Produced:  " ).AppendLine( SignatureRowVM.FormatSignedOn( exportedUtc ) );
         sb.Append( "By:        " ).AppendLine( Line( OrUnknown( exportedBy ) ) );
         // For a single-baseline pack, the scope names the first baseline's id. With an empty list
         // it reads "one baseline (none)".
         sb.Append( "Scope:     " ).AppendLine( wholeProject
            ? "every baseline recorded for this project"
            : "one baseline (" + Line( baselines.Count > 0 ? baselines[ 0 ].Manifest.Id : "none" ) + ")" );
         sb.AppendLine();

         sb.AppendLine( "WHAT IS IN THIS PACK" );
         sb.AppendLine( "--------------------" );
         sb.AppendLine();
         sb.AppendLine( "certificate.pdf" );
         sb.AppendLine( "    A summary of each baseline in this pack: what it sealed, when, by whom, whether its" );
         sb.AppendLine( "    seal still held at the moment the pack was produced, and the sign-offs recorded" );
         sb.AppendLine( "    against it. Read the section \"What this pack proves, and what it does not\" first." );
         sb.AppendLine();
         sb.AppendLine( "baselines/*.json" );
         sb.AppendLine( "    The baseline manifests, byte for byte as PelteRa stores them. Each lists every" );
         sb.AppendLine( "    file the baseline sealed with its SHA-256 hash and size, the hash of the manifest" );
         sb.AppendLine( "    itself, and the sign-offs made over that hash." );
         sb.AppendLine();
         sb.AppendLine( "activity-log/log.jsonl" );
         sb.AppendLine( "    The project's activity log: one JSON entry per line, in order, as stored." );
         // The entry count is written into the sentence, so the README states how many lines
         // log.jsonl should have.
         sb.Append( "    This pack contains " ).Append( activityLogEntries.ToString( CultureInfo.InvariantCulture ) ).AppendLine( " entries. Each entry carries the hash of the entry before it," );
         sb.AppendLine( "    so removing, reordering or editing any entry breaks the chain from there on." );
         sb.AppendLine();
         sb.AppendLine( "activity-log/verification.txt" );
         sb.AppendLine( "    The result of walking that chain when this pack was produced." );
         sb.AppendLine();
         sb.AppendLine( "The files the baselines cover are NOT in this pack — only their hashes. The pack is" );
         sb.AppendLine( "evidence about the project, not a copy of it." );
         sb.AppendLine();

         sb.AppendLine( "HOW TO CHECK IT WITHOUT PELTERA" );
         sb.AppendLine( "---------------------------------" );
         sb.AppendLine();
         // The hashing rules below describe how PelteRa computes each value; someone rechecking
         // by hand depends on them. They have to change together with the hashing code.
         sb.AppendLine( "All hashes are SHA-256, written as lower-case hex. Text is hashed as UTF-8." );
         sb.AppendLine();
         sb.AppendLine( "1. A sealed file is unchanged" );
         sb.AppendLine( "   Hash the file and compare it with the \"Sha256\" recorded for that path in the" );
         sb.AppendLine( "   manifest. Paths are relative to the project's repository root, with forward slashes." );
         sb.AppendLine( "       Windows:  certutil -hashfile <file> SHA256" );
         sb.AppendLine( "       Linux:    sha256sum <file>" );
         sb.AppendLine();
         sb.AppendLine( "2. A manifest has not been edited" );
         sb.AppendLine( "   \"ManifestSha256\" is the hash of this text, built from the manifest's own fields:" );
         // Sets out the field order and separators of the manifest hash input. Anyone rechecking
         // by hand rebuilds this exact text, so a change in order, separator or timestamp format
         // gives a different hash.
         sb.AppendLine( "       Id \\n Name \\n Scope \\n CreatedUtc \\n Author \\n GitCommit \\n" );
         sb.AppendLine( "   followed by one line per file, sorted by path (ordinal), each line being" );
         sb.AppendLine( "       Path \\t Sha256 \\t Size \\n" );
         sb.AppendLine( "   CreatedUtc is in round-trip (\"O\") format; GitCommit is empty when there is none." );
         sb.AppendLine( "   Approvals are deliberately excluded, so that signing a baseline does not change the" );
         sb.AppendLine( "   value its earlier signatures were made over." );
         sb.AppendLine();
         sb.AppendLine( "3. The activity log has not been tampered with" );
         sb.AppendLine( "   For each entry, \"PrevHash\" must equal the previous entry's \"EntryHash\" (the first" );
         sb.AppendLine( "   entry's PrevHash is 64 zeroes), and \"EntryHash\" must be the hash of these fields" );
         sb.AppendLine( "   joined with \\n, in this order:" );
         sb.AppendLine( "       Seq, TimestampUtc (\"O\"), Actor, Action, Target, Summary," );
         sb.AppendLine( "       RefCommit, RefManifestSha256, PrevHash" );
         sb.AppendLine( "   RefCommit and RefManifestSha256 are the empty string when not recorded." );
         sb.AppendLine();

         sb.AppendLine( "WHAT THE SIGN-OFFS DO AND DO NOT PROVE" );
         sb.AppendLine( "--------------------------------------" );
         sb.AppendLine();
         sb.AppendLine( "Every sign-off states the assurance tier it was made at, which never changes afterwards." );
         sb.AppendLine();

         // Collects the distinct tiers of all approvals across every baseline, in enum order.
         // Methods that TierOf maps to no tier are dropped.
         var tiersInPack = baselines
            .SelectMany( b => b.Manifest.Approvals )
            .Select( a => SigningTiers.TierOf( a.Method ) )
            .Where( t => t.HasValue )
            .Select( t => t.Value )
            .Distinct()
            .OrderBy( t => t )
            .ToList();
         // If no approval yields a tier, either because there are no sign-offs or because every
         // method is unrecognised, the Claimed tier is still explained, so the README never lacks
         // a tier section.
         if( tiersInPack.Count == 0 )
            tiersInPack.Add( ESigningTier.Claimed );

         foreach( var tier in tiersInPack )
         {
            sb.AppendLine( SigningTiers.Label( tier ) );
            // Caveats are word-wrapped at 94 columns so the plain-text README stays readable
            // without reflowing.
            sb.AppendLine( Wrap( SigningTiers.CaveatFor( tier ), 94 ) );
            sb.AppendLine();
         }

         // This paragraph on the claimed method is written whatever tiers are present, even in a
         // pack whose sign-offs are all keyed.
         sb.AppendLine( Wrap(
            "A sign-off recorded with the method \"claimed\" (\"mock\" in older records) is a digest over the method, the " +
            "manifest hash, the signer's name and the intent, joined with '|'. Recomputing it proves only " +
            "that those values still agree with each other. Anyone holding the manifest can compute the same " +
            "value, so it identifies nobody. Treat such a name in this pack as you would a name written on a " +
            "paper form: evidence of a claim, witnessed by nothing but this record.", 94 ) );
         sb.AppendLine();
         // The numbering continues from steps 1 to 3 above, after the sign-off section, so step 4
         // is the keyed sign-off check.
         sb.AppendLine( "4. A keyed sign-off verifies" );
         sb.AppendLine( "   A sign-off with any other method carries \"KeyId\" and \"Vetting\". Its \"Signature\" is an" );
         sb.AppendLine( "   ECDSA P-256 / SHA-256 signature (IEEE P1363 r||s, base64) over this text, fields joined with \\n:" );
         sb.AppendLine( "       sign, Method, ManifestSha256, Name, Intent, SignedUtc (\"O\"), KeyId" );
         sb.AppendLine( "   The public key is the \"PublicKey\" (base64 SubjectPublicKeyInfo) of the enrollment with that" );
         sb.AppendLine( "   \"KeyId\" in trust/keys/*.json; \"KeyId\" is the first 32 hex characters of the SHA-256 of those" );
         sb.AppendLine( "   key bytes. The key must have been enrolled before \"SignedUtc\" and not revoked at that time" );
         sb.AppendLine( "   (trust/revocations.json). \"Vetting\" is what the signer's key was vouched for when it signed:" );
         sb.AppendLine( "   only \"self-enrolled\" needs no attestation; any higher value must be backed by an \"Attestation\"" );
         sb.AppendLine( "   on the enrollment signed by the key named in trust/root.json." );
         sb.AppendLine();

         return sb.ToString();
      }

      /// <summary>
      /// Produces activity-log/verification.txt. The headline and description come from
      /// AuditNarrator, called with the same values as the certificate's activity log section.
      /// brokenAtSeq reaches only DescribeChain.
      /// </summary>
      public static string BuildActivityLogVerification( DateTimeOffset exportedUtc, int entryCount, bool chainOk, int? brokenAtSeq )
      {
         var sb = new StringBuilder();

         sb.AppendLine( "Activity log — chain verification" );
         sb.AppendLine( "=================================" );
         sb.AppendLine();
         sb.Append( "Checked:  " ).AppendLine( SignatureRowVM.FormatSignedOn( exportedUtc ) );
         sb.Append( "Entries:  " ).AppendLine( entryCount.ToString( CultureInfo.InvariantCulture ) );
         // ChainHeadline is given only the count and the ok flag. The sequence number of a break
         // shows up only in the wrapped description below.
         sb.Append( "Verdict:  " ).AppendLine( AuditNarrator.ChainHeadline( entryCount, chainOk ) );
         sb.AppendLine();
         // Wrapped at 94 columns because this is plain text. AppendActivityLog writes the same
         // description unwrapped, since markdown reflows it.
         sb.AppendLine( Wrap( AuditNarrator.DescribeChain( entryCount, chainOk, brokenAtSeq ), 94 ) );
         sb.AppendLine();
         sb.AppendLine( "This verdict is the result of walking log.jsonl at the moment the pack was produced." );
         sb.AppendLine( "README.txt sets out how to repeat the walk yourself." );

         return sb.ToString();
      }

      /// <summary>
      /// Says plainly what the hashes prove and what the names do not, before either is described.
      ///
      /// PelteRa's local signing method sits below certificate-backed signing: there is no private
      /// key involved, and a name on a sign-off is a claim recorded against content rather than an
      /// attested identity. The certificate must carry that caveat wherever a name is quoted.
      /// </summary>
      static void AppendHonestySection( StringBuilder sb, IReadOnlyList<EvidenceBaseline> baselines )
      {
         // Flattens the approvals of every baseline into one list, so the section describes the
         // whole pack rather than any single baseline.
         var approvals = baselines.SelectMany( b => b.Manifest.Approvals ).ToList();

         // True when at least one approval maps to Claimed. An approval whose method has no tier
         // compares unequal to Claimed, so it does not count.
         var anyUnkeyed = approvals.Any( a => SigningTiers.TierOf( a.Method ) == ESigningTier.Claimed );

         // Keeps only tiers ranked above Claimed in the enum, distinct and in ascending order.
         // Each one gets its own paragraph below.
         var keyedTiers = approvals
            .Select( a => SigningTiers.TierOf( a.Method ) )
            .Where( t => t.HasValue && t.Value > ESigningTier.Claimed )
            .Select( t => t.Value )
            .Distinct()
            .OrderBy( t => t )
            .ToList();

         sb.AppendLine( "## What this pack proves, and what it does not" ).AppendLine();

         // The keyed headline is used only when some keyed tier exists and no claimed sign-off
         // does. A pack with one keyed and one claimed sign-off, or with none at all, gets the
         // plain headline.
         sb.AppendLine( keyedTiers.Count > 0 && !anyUnkeyed
            ? "**The hashes are real and you can recheck them. The sign-offs are key signatures, and the keys are enrolled records, not certificates.**"
            : "**The hashes are real and you can recheck them. The sign-offs are not certificates.**" ).AppendLine();

         sb.AppendLine( "Every file a baseline sealed is recorded here with its SHA-256 hash, and each " +
            "baseline's manifest is itself hashed over those records. Recomputing them shows whether the " +
            "sealed files are still the files that were sealed: **the hashes prove that the contents have not " +
            "changed since sealing**, and any later edit to a file, to a manifest or to the activity log shows " +
            "up as a broken seal or a broken chain." ).AppendLine();

         // The identity caveat and the explanation of the local method appear only when at least
         // one claimed sign-off is in the pack.
         if( anyUnkeyed )
         {
            sb.Append( "**They prove nothing about identity.** " ).AppendLine( MOCK_SIGNING_CAVEAT ).AppendLine();
            sb.AppendLine( "Sign-offs listed below with the assurance `" + SigningTiers.Label( ESigningTier.Claimed ) + "` were made with PelteRa's local signing method, recorded in each manifest as `claimed` (`mock` in older records). " +
               "There is no private key, no certificate and no third party involved: the signature value is a " +
               "digest binding the signer's name and stated intent to the manifest hash, which anyone holding " +
               "the manifest could compute. A name in this pack is a claim recorded against content, not an " +
               "attested identity, and this pack must not be read as a PKI signature block." ).AppendLine();
         }

         // Writes one paragraph per keyed tier, lowest first, each with that tier's caveat from
         // SigningTiers.
         foreach( var tier in keyedTiers )
         {
            sb.Append( "**Sign-offs at " ).Append( SigningTiers.Label( tier ) ).Append( ".** " )
               .AppendLine( SigningTiers.CaveatFor( tier ) ).AppendLine();
         }

         // The note on enrolled keys and vetting appears once, however many keyed tiers are
         // present.
         if( keyedTiers.Count > 0 )
         {
            sb.AppendLine( "A keyed sign-off verifies against the public key enrolled for the signer in the " +
               "project's trust records, which travel in this pack under `trust/` exactly as stored. Each such " +
               "sign-off names its key and the vetting that key had at signing time — `self-enrolled` means the " +
               "person enrolled it themselves and nobody checked; `site-manager-vetted` means the project's " +
               "trust root signed an attestation for it. Whether the named person actually holds that key is " +
               "exactly as strong as that vetting, and no stronger." ).AppendLine();
         }

         // Written unconditionally, because the producer name is in every certificate whether or
         // not any sign-off exists.
         sb.AppendLine( "The same applies to the \"produced by\" name above: it is the account signed in to " +
            "the machine that produced this pack, or the name enrolled on it, recorded as it was found and " +
            "verified by nothing." ).AppendLine();

         // With zero approvals, anyUnkeyed is false and keyedTiers is empty. The section then has
         // only the plain headline, the hash paragraph, this producer note and the paragraph
         // below.
         if( approvals.Count == 0 )
            sb.AppendLine( "**No sign-offs are recorded in this pack.** The baselines below are sealed and hashed, " +
               "but nobody has approved them. The seal verdicts say whether their contents are unchanged; they say " +
               "nothing about review or approval, because none was recorded." ).AppendLine();
      }

      /// <summary>
      /// Writes one subsection per baseline in list order: header bullets, then its verdict, then
      /// its sign-off table.
      /// </summary>
      static void AppendBaselines( StringBuilder sb, IReadOnlyList<EvidenceBaseline> baselines )
      {
         sb.AppendLine( "## Baselines" ).AppendLine();

         // An empty list gets an explanatory paragraph and returns, so no verdict or table is
         // written.
         if( baselines.Count == 0 )
         {
            sb.AppendLine( "No baselines have been sealed for this project. Nothing here is under seal; the " +
               "activity log below is the only record this pack carries." ).AppendLine();
            return;
         }

         foreach( var item in baselines )
         {
            var manifest = item.Manifest;

            // A blank name shows as "(not recorded)". Line keeps a newline in it from splitting
            // the heading.
            sb.Append( "### " ).AppendLine( Line( OrUnknown( manifest.Name ) ) ).AppendLine();
            sb.Append( "- **Baseline id:** " ).AppendLine( Line( manifest.Id ) );
            // Shows the description from BaselineScope.Parse rather than the raw stored scope
            // string.
            sb.Append( "- **Scope:** " ).AppendLine( Line( BaselineScope.Parse( manifest.Scope ).Description ) );
            sb.Append( "- **Sealed:** " ).Append( SignatureRowVM.FormatSignedOn( manifest.CreatedUtc ) )
               .Append( " by " ).AppendLine( Line( OrUnknown( manifest.Author ) ) );
            sb.Append( "- **Files sealed:** " ).AppendLine( manifest.Files.Count.ToString( CultureInfo.InvariantCulture ) );
            sb.Append( "- **Manifest hash:** `" ).Append( Line( manifest.ManifestSha256 ) ).AppendLine( "`" );
            // The revision bullet is left out entirely when GitCommit is blank, instead of showing
            // "(not recorded)".
            if( !String.IsNullOrWhiteSpace( manifest.GitCommit ) )
               sb.Append( "- **Recorded revision:** `" ).Append( Line( manifest.GitCommit ) ).AppendLine( "`" );
            sb.AppendLine();

            AppendVerdict( sb, item );
            AppendSignatures( sb, manifest );
         }
      }

      /// <summary>
      /// Gives one of three outcomes. A null Verdict means NOT CHECKED, with VerifyFailure added in
      /// parentheses when it is non-blank. A verdict with Ok true means INTACT. Anything else means
      /// BROKEN, followed by one bullet per failed check.
      /// </summary>
      static void AppendVerdict( StringBuilder sb, EvidenceBaseline baseline )
      {
         if( baseline.Verdict == null )
         {
            sb.Append( "**Seal at export: NOT CHECKED** — this baseline could not be re-verified while the pack was produced" );
            sb.AppendLine( String.IsNullOrWhiteSpace( baseline.VerifyFailure )
               ? "."
               : " (" + Line( baseline.VerifyFailure ) + ")." ).AppendLine();
            return;
         }

         var verdict = baseline.Verdict;

         // When Ok is true, the INTACT sentence is written from that flag alone; the individual
         // check flags are not examined.
         if( verdict.Ok )
         {
            sb.AppendLine( "**Seal at export: INTACT** — every sealed file still matched its recorded hash, the manifest " +
               "hash was intact, every sign-off verified, and the activity log chain was unbroken." ).AppendLine();
            return;
         }

         sb.AppendLine( "**Seal at export: BROKEN** — this baseline no longer describes the project as it stands:" ).AppendLine();

         // Each check is tested on its own, so one broken baseline can list several causes, such
         // as an altered manifest and modified files.
         if( !verdict.ManifestHashOk )
            sb.AppendLine( "- The manifest's own metadata has been altered since the baseline was sealed." );

         if( !verdict.FilesOk )
         {
            // The failures are the entries of verdict.Files whose Ok is false. Their count chooses
            // the wording: 1 gives "sealed file no longer matches", 3 gives "sealed files no
            // longer match".
            var failures = verdict.Files.Where( f => !f.Ok ).ToList();
            sb.Append( "- " ).Append( failures.Count.ToString( CultureInfo.InvariantCulture ) )
               .AppendLine( failures.Count == 1 ? " sealed file no longer matches its recorded hash:" : " sealed files no longer match their recorded hash:" );

            // A null Actual hash is reported as missing. Any other value on a failed entry is
            // reported as modified.
            foreach( var f in failures.Take( MAX_LISTED_FILES ) )
               sb.Append( "    - `" ).Append( Line( f.Path ) ).Append( "` — " )
                  .AppendLine( f.Actual == null ? "missing" : "modified" );

            // Reports only the overflow. With 40 failures, 25 paths are listed above and this line
            // says "…and 15 more".
            if( failures.Count > MAX_LISTED_FILES )
               sb.Append( "    - …and " ).Append( (failures.Count - MAX_LISTED_FILES).ToString( CultureInfo.InvariantCulture ) )
                  .AppendLine( " more; the complete list is in this baseline's manifest." );
         }

         if( !verdict.SignaturesOk )
            sb.AppendLine( "- One or more sign-offs no longer verify over the manifest hash they were made for." );

         // The break position is named when known, for example " at entry #12.". Otherwise the
         // sentence just ends.
         if( !verdict.AuditChainOk )
            sb.Append( "- The project's activity log chain is broken" )
               .AppendLine( verdict.AuditBrokenAtSeq == null
                  ? "."
                  : $" at entry #{verdict.AuditBrokenAtSeq.Value}." );

         sb.AppendLine();
      }

      /// <summary>
      /// A manifest with no approvals gets an italic note instead of an empty table.
      /// </summary>
      static void AppendSignatures( StringBuilder sb, BaselineManifest manifest )
      {
         if( manifest.Approvals.Count == 0 )
         {
            sb.AppendLine( "*No sign-offs recorded for this baseline.*" ).AppendLine();
            return;
         }

         sb.AppendLine( "| Role | Name | Signed | Intent | Method | Assurance |" );
         sb.AppendLine( "| --- | --- | --- | --- | --- | --- |" );

         // Rows are ordered by SignedUtc ascending, not by the order stored in the manifest.
         foreach( var a in manifest.Approvals.OrderBy( a => a.SignedUtc ) )
         {
            // Every free-text value goes through Cell, so a pipe becomes '/' and a newline becomes
            // a space. Blank Role, Name and Intent show as an em dash.
            sb.Append( "| " )
               .Append( Cell( OrDash( a.Role ) ) ).Append( " | " )
               .Append( Cell( OrDash( a.Name ) ) ).Append( " | " )
               .Append( Cell( SignatureRowVM.FormatSignedOn( a.SignedUtc ) ) ).Append( " | " )
               .Append( Cell( OrDash( a.Intent ) ) ).Append( " | " )
               .Append( Cell( SignatureRowVM.DescribeMethod( a.Method ) ) ).Append( " | " )
               .Append( Cell( SigningTiers.Assurance( a.Method, a.Vetting ) ) )
               .Append( String.IsNullOrEmpty( a.KeyId ) ? String.Empty : " (key " + Cell( a.KeyId ) + ")" )
               .Append( String.IsNullOrEmpty( a.WaiverId ) ? String.Empty : ", under waiver " + Cell( a.WaiverId ) )
               .Append( String.IsNullOrEmpty( a.DelegationId ) ? String.Empty : ", acting under " + Cell( a.DelegationId ) )
               .AppendLine( " |" );
         }

         sb.AppendLine();
      }

      /// <summary>
      /// Writes the certificate's activity log section unwrapped, leaving line breaking to the
      /// markdown renderer.
      /// </summary>
      static void AppendActivityLog( StringBuilder sb, int entryCount, bool chainOk, int? brokenAtSeq )
      {
         sb.AppendLine( "## Activity log" ).AppendLine();

         sb.Append( "- **Entries:** " ).AppendLine( entryCount.ToString( CultureInfo.InvariantCulture ) );
         sb.Append( "- **Chain:** " ).AppendLine( AuditNarrator.ChainHeadline( entryCount, chainOk ) );
         sb.AppendLine();
         // Passes brokenAtSeq through, so the description can name where the chain first broke.
         sb.AppendLine( AuditNarrator.DescribeChain( entryCount, chainOk, brokenAtSeq ) ).AppendLine();
         sb.AppendLine( "The activity log records what was sealed, sent for review, approved, reopened or " +
            "invalidated, and when. It is included in this pack unchanged, at `activity-log/log.jsonl`, " +
            "together with the result of walking its chain at `activity-log/verification.txt`." ).AppendLine();
      }

      /// <summary>Pipes inside free text would break a markdown table row, so they are replaced first.</summary>
      static string Cell( string text ) => Line( text ).Replace( '|', '/' );

      /// <summary>Single-lines free text bound into the certificate, so a name cannot split a markdown record.</summary>
      static string Line( string text ) => (text ?? String.Empty).Replace( '\r', ' ' ).Replace( '\n', ' ' ).Trim();

      /// <summary>
      /// Greedy word wrap. It splits on single spaces and drops empty entries, so runs of spaces
      /// collapse, while any newline already inside the text stays inside its word. A word longer
      /// than width stands alone on a line, unbroken. No trailing newline is added; callers end the
      /// block with AppendLine.
      /// </summary>
      static string Wrap( string text, int width )
      {
         var sb = new StringBuilder();
         var lineLength = 0;

         foreach( var word in text.Split( ' ', StringSplitOptions.RemoveEmptyEntries ) )
         {
            // Tests whether the next word still fits before writing it. With width 10 and "aaaa
            // bbbb cccc", the first line is "aaaa bbbb" (9 characters), since 9 + 1 + 4 = 14
            // exceeds 10, and "cccc" starts a new line.
            if( lineLength > 0 && lineLength + 1 + word.Length > width )
            {
               sb.AppendLine();
               lineLength = 0;
            }
            else if( lineLength > 0 )
            {
               // The separating space counts toward the line length, so the width test above
               // covers it.
               sb.Append( ' ' );
               lineLength++;
            }

            sb.Append( word );
            lineLength += word.Length;
         }

         return sb.ToString();
      }

      /// <summary>
      /// Treats null, empty and whitespace-only values as not recorded, so a name of spaces never
      /// shows up as an apparently blank entry.
      /// </summary>
      static string OrUnknown( string value ) => String.IsNullOrWhiteSpace( value ) ? "(not recorded)" : value;

      /// <summary>
      /// Same test as OrUnknown, but gives a single em dash, which fits a narrow table cell.
      /// </summary>
      static string OrDash( string value ) => String.IsNullOrWhiteSpace( value ) ? "—" : value;
   }
}
