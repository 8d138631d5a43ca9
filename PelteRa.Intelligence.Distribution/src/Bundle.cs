using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Distribution;

/// <summary>
/// The distribution contract's wire format: a TARGETED DELTA when the client sends
/// its cache_version, a FULL BASELINE otherwise.
/// </summary>
public enum BundleType
{
    Baseline,
    Delta
}

/// <summary>
/// Signing abstraction for distribution bundles.
/// </summary>
public interface IBundleSigner
{
    byte[] Sign( byte[] data );
}

public interface IBundleVerifier
{
    bool Verify( byte[] data, byte[] signature );
}

/// <summary>
/// Writes and verifies a distribution bundle: a directory containing a manifest
/// with a hash for every payload file, with the manifest hashed and signed.
/// This layer is transparently portable: the files plus a signature.
/// </summary>
public static class IntelligenceBundle
{
    /// <summary>
    /// The five file names form the on-disk layout; Verify looks files up by these names, so
    /// renaming one breaks reading older bundles.
    /// </summary>
    public const string ManifestFile = "manifest.json";
    public const string CanonicalFile = "canonical.json";
    public const string WithdrawnFile = "withdrawn.json";
    public const string HashesFile = "hashes.json";
    public const string SignatureFile = "signature.sig";

    /// <summary>
    /// Write and Verify share these options, so the bytes hashed at write time are the bytes reread
    /// at verify time.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    public static BundleManifest Write( string bundleDir , CanonicalStore store ,
                                        BundleType type , long sinceCacheVersion ,
                                        IBundleSigner signer ,
                                        string parserVersion = "1" )
    {
        Directory.CreateDirectory( bundleDir );

        // A delta carries only findings whose cache version is past sinceCacheVersion; a baseline
        // ignores that value but still records it in the manifest.
        var ids = type == BundleType.Baseline
            ? store.AllFindingIds() : store.FindingIdsSince( sinceCacheVersion );
        // Ids whose finding lookup returns null are dropped by OfType, so FindingCount counts only
        // findings actually written.
        var findings = ids.Select( i => store.GetFinding( i ) )
                          .OfType<CanonicalFinding>().ToList();
        var withdrawn = findings.Where( f => f.State is FindingState.Withdrawn or
            FindingState.Superseded or FindingState.Rejected )
            .Select( f => new WithdrawnEntry( f.FindingId , f.State ) ).ToList();

        // Schema version 3 must match the check in Verify; bumping one without the other makes
        // every bundle fail verification.
        var manifest = new BundleManifest( 3 , parserVersion ,
            sinceCacheVersion , store.CacheVersion() , DateTimeOffset.UtcNow , type ,
            findings.Count , withdrawn.Count );
        WriteJson( Path.Combine( bundleDir , ManifestFile ) , manifest );
        WriteJson( Path.Combine( bundleDir , CanonicalFile ) , findings );
        WriteJson( Path.Combine( bundleDir , WithdrawnFile ) , withdrawn );

        // Only the three payload files are hashed; hashes.json cannot list itself and the
        // signature covers it instead.
        var hashes = new Dictionary<string , string>( StringComparer.Ordinal );
        foreach( var name in new[] { ManifestFile , CanonicalFile , WithdrawnFile } )
            hashes[name] = HashHex( File.ReadAllBytes( Path.Combine( bundleDir , name ) ) );
        WriteJson( Path.Combine( bundleDir , HashesFile ) , hashes );

        // The manifest is hashed and signed: hashes.json pins every payload file, so
        // signing it transitively authenticates the whole package.
        var signature = signer.Sign( File.ReadAllBytes(
            Path.Combine( bundleDir , HashesFile ) ) );
        // The signature is written last, so a bundle whose writing failed partway lacks it and
        // Verify rejects it.
        File.WriteAllBytes( Path.Combine( bundleDir , SignatureFile ) , signature );
        return manifest;
    }

    /// <summary>Verifies a bundle's integrity and signature.</summary>
    public static BundleVerification Verify( string bundleDir , IBundleVerifier verifier )
    {
        var hashesPath = Path.Combine( bundleDir , HashesFile );
        var signaturePath = Path.Combine( bundleDir , SignatureFile );
        if( !File.Exists( hashesPath ) || !File.Exists( signaturePath ) )
            return new BundleVerification( false , "bundle is missing its hashes or signature" );
        var hashesBytes = File.ReadAllBytes( hashesPath );
        // The signature is checked before hashes.json is parsed, so no unsigned hash list is ever
        // trusted.
        if( !verifier.Verify( hashesBytes , File.ReadAllBytes( signaturePath ) ) )
            return new BundleVerification( false , "signature verification failed" );

        var hashes = JsonSerializer.Deserialize<Dictionary<string , string>>( hashesBytes , s_json );
        if( hashes == null )
            return new BundleVerification( false , "hashes file is unreadable" );
        // Every listed file must exist and match, compared case-insensitively; files present but
        // not listed are never checked.
        foreach( var (name, expected) in hashes )
        {
            var path = Path.Combine( bundleDir , name );
            if( !File.Exists( path ) )
                return new BundleVerification( false , "missing payload " + name );
            if( !string.Equals( HashHex( File.ReadAllBytes( path ) ) , expected ,
                    StringComparison.OrdinalIgnoreCase ) )
                return new BundleVerification( false , "hash mismatch for " + name );
        }

        var manifest = ReadJson<BundleManifest>( Path.Combine( bundleDir , ManifestFile ) );
        if( manifest == null )
            return new BundleVerification( false , "manifest is unreadable" );
        // The schema check runs only after all hashes match, so the manifest read here is the
        // signed one.
        if( manifest.SchemaVersion != 3 )
            return new BundleVerification( false ,
                $"schema {manifest.SchemaVersion} incompatible with {3}" );
        return new BundleVerification( true , null );
    }

    /// <summary>
    /// Imports a verified bundle into a store. Fails closed: no partial imports
    /// from an unverifiable bundle.
    /// </summary>
    public static int Import( string bundleDir , CanonicalStore store , IBundleVerifier verifier )
    {
        var check = Verify( bundleDir , verifier );
        if( !check.Ok )
            throw new InvalidOperationException( "Refusing to import bundle: " + check.Reason );
        var findings = ReadJson<List<CanonicalFinding>>(
            Path.Combine( bundleDir , CanonicalFile ) );
        // A missing or null payload imports nothing and returns 0 rather than throwing.
        if( findings == null )
            return 0;
        // Each row is upserted as written, including withdrawn, superseded and retracted states,
        // so a delta can retract a finding.
        foreach( var f in findings )
        {
            store.UpsertFinding( f ); // withdrawn/superseded rows travel as committed rows
            // The store's finding_seq counter is raised to each imported SS- id's sequence, so a
            // later sync never hands out an imported id again.
            if( f.FindingId.StartsWith( "SS-" , StringComparison.Ordinal ) &&
                long.TryParse( f.FindingId[( f.FindingId.LastIndexOf( '-' ) + 1 )..] , out var seq ) )
                store.RaiseFindingSequence( seq );
        }
        return findings.Count;
    }

    private static void WriteJson<T>( string path , T value )
        => File.WriteAllText( path , JsonSerializer.Serialize( value , s_json ) );

    private static T? ReadJson<T>( string path ) where T : class
    {
        if( !File.Exists( path ) )
            return null;
        return JsonSerializer.Deserialize<T>( File.ReadAllText( path ) , s_json );
    }

    /// <summary>
    /// Lowercase hex of SHA-256, 64 characters; Verify accepts either case.
    /// </summary>
    private static string HashHex( byte[] data )
        => Convert.ToHexString( SHA256.HashData( data ) ).ToLowerInvariant();
}
