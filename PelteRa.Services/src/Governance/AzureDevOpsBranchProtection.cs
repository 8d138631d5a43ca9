/*
 * Answers whether a branch's merges are gated by the governance pipeline by asking Azure DevOps
 * over HTTP. ReadAsync first splits the remote URL with TryParse, then makes sequential requests
 * through Get: the repository (for its id), the branch's policy configurations, and one pipeline
 * definition per build policy that BuildDefinitionsIn finds. YamlFileOf takes each definition's
 * YAML file into a map, which Interpret joins with the same policy JSON to build the
 * EnforcementCheck. Interpret, BuildDefinitionsIn and YamlFileOf do no I/O and can run on stored
 * JSON; only Get touches the shared HttpClient.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace PelteRa.Services.Governance;

// Whether an Azure DevOps branch refuses merges that do not carry the guard, read from the same place the
// server refuses them: the branch policies. This asks the Azure DevOps REST API for the repository, its branch
// policies and the pipelines those policies run. The enforcement lies only in a *blocking build validation*
// whose pipeline is the governance pipeline (YamlFilename of the pipeline definition): a policy that runs
// another pipeline, or that is optional, merges as before. Force-push is not in the read because it is not a
// policy on Azure DevOps but a permission (Repo Settings > Permissions / Security); the detail says so instead.
public sealed class AzureDevOpsBranchProtection : IBranchProtectionReader
{
       // the GUID Azure DevOps gives the "Build" policy (a build validation)
       public const string BUILD_POLICY_TYPE = "0609b952-1397-4640-95ec-e00a01b3c336";
       /// <summary>
       /// Sent as the api-version query parameter on every request this class makes.
       /// </summary>
       private const string API_VERSION = "7.1";
       /// <summary>
       /// Either the caller's client or one created here; it is held for the instance's lifetime
       /// and used only by Get.
       /// </summary>
       private readonly HttpClient m_http;
       private readonly string m_apiBase;

       public AzureDevOpsBranchProtection( string apiBase = "https://dev.azure.com", HttpClient? http = null )
       {
              m_apiBase = apiBase.TrimEnd( '/' );
              m_http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds( 15 ) };
       }

       /// <summary>
       /// Accepts exactly the URLs TryParse can split into organisation, project and repository; no
       /// network call is made.
       /// </summary>
       public bool Supports( string remoteUrl ) => TryParse( remoteUrl, out _, out _, out _ );

       // https://dev.azure.com/{org}/{project}/_git/{repo}, the same over ssh (git@ssh.dev.azure.com:v3/{org}/{project}/{repo}),
       // and the older {org}.visualstudio.com/{project}/_git/{repo}
       public static bool TryParse( string remoteUrl, out string organisation, out string project,
              out string repository )
       {
              // The outputs start empty so they are assigned on every path; on a false return they
              // may still hold partial values, because repository and project are set before the
              // host check.
              repository = project = organisation = string.Empty;
              // A null URL is treated as empty and then fails the Uri parse below; surrounding
              // whitespace is dropped.
              string url = ( remoteUrl ?? string.Empty ).Trim();
              if ( url.StartsWith( "git@ssh.dev.azure.com:v3/", StringComparison.OrdinalIgnoreCase ) )
              {
                     string[] parts = url[ "git@ssh.dev.azure.com:v3/".Length.. ].Split( '/', StringSplitOptions.RemoveEmptyEntries );
                     // Anything other than three pieces, such as a missing repository or an extra
                     // trailing segment, is rejected.
                     if ( parts.Length != 3 )
                     {
                            return false;
                     }
                     // Percent-escapes are undone, so a project written "My%20Project" comes out
                     // as "My Project"; ReadAsync escapes it again when it builds request URLs.
                     organisation = Decode( parts[ 0 ] );
                     project = Decode( parts[ 1 ] );
                     repository = Decode( parts[ 2 ] );
                     return true;
              }
              if ( !Uri.TryCreate( url, UriKind.Absolute, out Uri? uri ) )
              {
                     return false;
              }
              // Segments are decoded before the "_git" search; userinfo such as "org1@" in the
              // https form is not part of AbsolutePath, so it does not shift the indexes.
              string[] segments = [ .. uri.AbsolutePath.Trim( '/' ).Split( '/', StringSplitOptions.RemoveEmptyEntries ).Select( Decode ) ];
              int git = Array.FindIndex( segments, s => s.Equals( "_git", StringComparison.OrdinalIgnoreCase ) );
              // "_git" needs a project segment before it and a repository segment after it;
              // segments after the repository, such as a pull request path, are ignored.
              if ( git < 1 || git + 1 >= segments.Length )
              {
                     return false;
              }
              repository = segments[ git + 1 ];
              project = segments[ git - 1 ];
              if ( uri.Host.Equals( "dev.azure.com", StringComparison.OrdinalIgnoreCase ) )
              {
                     if ( git < 2 )
                     {
                            return false;
                     }
                     organisation = segments[ 0 ];
                     return true;
              }
              if ( uri.Host.EndsWith( ".visualstudio.com", StringComparison.OrdinalIgnoreCase ) )
              {
                     // The older host carries the organisation as its subdomain:
                     // "org1.visualstudio.com" gives "org1". A collection segment before the
                     // project is skipped, because project is taken from just before "_git".
                     organisation = uri.Host[ ..^".visualstudio.com".Length ];
                     return true;
              }
              return false;
       }

       /// <summary>
       /// Each failure before the policy answer is read returns Reachable false with a Detail
       /// naming the step that failed; only Interpret can return Reachable true.
       /// </summary>
       public async Task<EnforcementCheck> ReadAsync( string remoteUrl, string branch, string? token,
              CancellationToken cancellation = default )
       {
              if ( !TryParse( remoteUrl, out string org, out string project, out string repo ) )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: "Not an Azure DevOps repository URL.", ForcePushChecked: false );
              }
              if ( string.IsNullOrWhiteSpace( token ) )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: "No access token is stored for dev.azure.com; save a personal access token (Code: read, Build: read) under Server credentials to read the branch policies.",
                            ForcePushChecked: false );
              }
              string basePath = $"{m_apiBase}/{Uri.EscapeDataString( org )}/{Uri.EscapeDataString( project )}/_apis";
              ( HttpStatusCode status, string body ) = await Get(
                     $"{basePath}/git/repositories/{Uri.EscapeDataString( repo )}?api-version={API_VERSION}",
                     token!, cancellation ).ConfigureAwait( false );
              // Get reports a transport failure or timeout as status 0, with the exception message
              // as the body.
              if ( status == 0 )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: "Could not reach Azure DevOps: " + body, ForcePushChecked: false );
              }
              // A 203 answer is grouped with 401 and 403 as a refused token.
              if ( status is HttpStatusCode.NonAuthoritativeInformation or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: "Azure DevOps refused the stored token for reading the repository (a personal access token with Code: read and Build: read is needed).",
                            ForcePushChecked: false );
              }
              if ( status == HttpStatusCode.NotFound )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: $"Azure DevOps has no repository '{repo}' in project '{project}' of '{org}'.", ForcePushChecked: false );
              }
              if ( status != HttpStatusCode.OK )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: $"Azure DevOps answered {(int)status} when asked about the repository.", ForcePushChecked: false );
              }
              string? repoId;
              try
              {
                     using JsonDocument doc = JsonDocument.Parse( body );
                     // The policy query filters by repository id, not by name, so the id from this
                     // answer is required; a body that lacks "id" or is not JSON ends the read.
                     repoId = doc.RootElement.TryGetProperty( "id", out JsonElement idEl ) ? idEl.GetString() : null;
              }
              catch ( JsonException )
              {
                     repoId = null;
              }
              if ( repoId is null )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: "Azure DevOps' answer about the repository could not be read.", ForcePushChecked: false );
              }
              // Branch names come without the refs/heads/ prefix: "main" becomes
              // "refs/heads/main", which is escaped to "refs%2Fheads%2Fmain" in the query.
              string reference = $"refs/heads/{branch}";
              ( HttpStatusCode polStatus, string polBody ) = await Get(
                     $"{basePath}/policy/configurations?repositoryId={repoId}&refName={Uri.EscapeDataString( reference )}&api-version={API_VERSION}",
                     token!, cancellation ).ConfigureAwait( false );
              // Unlike the repository request, any non-200 answer here, status 0 included, gets
              // only its number in Detail.
              if ( polStatus != HttpStatusCode.OK )
              {
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: $"Azure DevOps answered {(int)polStatus} when asked about the branch policies.", ForcePushChecked: false );
              }
              // Maps a build definition id to its YAML file name, or to null when the definition
              // request failed or named none; Interpret treats a missing key the same as null.
              var yamlOf = new Dictionary<int, string?>();
              // Definitions are fetched one at a time, in policy order; a definition listed by
              // several policies is fetched again and its entry overwritten. Disabled and optional
              // build policies are fetched too, since BuildDefinitionsIn does not filter them.
              foreach ( int definition in BuildDefinitionsIn( polBody ) )
              {
                     ( HttpStatusCode defStatus, string defBody ) = await Get(
                            $"{basePath}/build/definitions/{definition}?api-version={API_VERSION}",
                            token!, cancellation ).ConfigureAwait( false );
                     // A failed definition request does not end the read; its policy then counts
                     // as running another pipeline.
                     yamlOf[ definition ] = defStatus == HttpStatusCode.OK ? YamlFileOf( defBody ) : null;
              }
              return Interpret( branch, polBody, yamlOf );
       }

       // the buildDefinitionId of every build policy in the policy-configurations answer
       public static IReadOnlyList<int> BuildDefinitionsIn( string policiesJson )
       {
              var found = new List<int>();
              try
              {
                     using JsonDocument doc = JsonDocument.Parse( policiesJson );
                     foreach ( JsonElement configuration in Policies( doc.RootElement ) )
                     {
                            // Only the type id is checked here, and isEnabled and isBlocking are
                            // left to Interpret; a non-numeric buildDefinitionId is skipped.
                            if ( IsBuildPolicy( configuration )
                                   && configuration.TryGetProperty( "settings", out JsonElement settings )
                                   && settings.TryGetProperty( "buildDefinitionId", out JsonElement idEl )
                                   && idEl.TryGetInt32( out int id ) )
                            {
                                   found.Add( id );
                            }
                     }
              }
              catch ( JsonException )
              {
                     // an answer that is not JSON is read as carrying no build policy
              }
              // On a parse failure the list is empty, because the whole body is parsed before any
              // policy is visited.
              return found;
       }

       // the YamlFilename of a pipeline definition: which pipeline the build policy runs
       public static string? YamlFileOf( string definitionJson )
       {
              try
              {
                     using JsonDocument doc = JsonDocument.Parse( definitionJson );
                     // A definition without process.yamlFilename, or with a null one, yields null,
                     // which Interpret treats as a non-governing pipeline.
                     return doc.RootElement.TryGetProperty( "process", out JsonElement process )
                            && process.TryGetProperty( "yamlFilename", out JsonElement yaml )
                            ? yaml.GetString() : null;
              }
              catch ( JsonException )
              {
                     return null;
              }
       }

       // the pure reading of a policy-configurations answer (the network parts live above)
       public static EnforcementCheck Interpret( string branch, string policiesJson,
              IReadOnlyDictionary<int, string?> yamlOf )
       {
              try
              {
                     using JsonDocument doc = JsonDocument.Parse( policiesJson );
                     // anyEnabled means at least one enabled policy of any type, such as a
                     // reviewer policy; governing means at least one enabled, blocking build
                     // policy whose pipeline is the governance file.
                     bool anyEnabled = false;
                     bool governing = false;
                     var otherPipelines = new List<string>();
                     foreach ( JsonElement configuration in Policies( doc.RootElement ) )
                     {
                            // Only the JSON literal true counts; a missing flag, false or the
                            // string "true" is read as off.
                            bool enabled = configuration.TryGetProperty( "isEnabled", out JsonElement enabledEl )
                                   && enabledEl.ValueKind == JsonValueKind.True;
                            bool blocking = configuration.TryGetProperty( "isBlocking", out JsonElement blockingEl )
                                   && blockingEl.ValueKind == JsonValueKind.True;
                            if ( !enabled )
                            {
                                   continue;
                            }
                            // Set before the type test, so an enabled non-build policy on its own
                            // makes the branch Protected.
                            anyEnabled = true;
                            if ( !IsBuildPolicy( configuration ) )
                            {
                                   continue;
                            }
                            // An optional build policy, or one without a numeric definition id,
                            // neither governs nor appears among the other pipelines.
                            if ( !blocking
                                   || !configuration.TryGetProperty( "settings", out JsonElement settings )
                                   || !settings.TryGetProperty( "buildDefinitionId", out JsonElement idEl )
                                   || !idEl.TryGetInt32( out int definitionId ) )
                            {
                                   continue;
                            }
                            // A definition absent from yamlOf is read like one whose file is
                            // unknown.
                            string? yaml = yamlOf.TryGetValue( definitionId, out string? found) ? found : null;
                            // A leading slash is allowed, so
                            // "/azure-pipelines-peltera-verify.yml" matches too; a file in a
                            // subfolder does not.
                            if ( yaml is not null && yaml.TrimStart( '/' ).Equals( "azure-pipelines-peltera-verify.yml",
                                   StringComparison.OrdinalIgnoreCase ) )
                            {
                                   governing = true;
                            }
                            else if ( settings.TryGetProperty( "displayName", out JsonElement name )
                                   && name.GetString() is { Length: > 0 } label )
                            {
                                   otherPipelines.Add( label );
                            }
                            else
                            {
                                   // Fallback label used when the policy settings carry no
                                   // non-empty displayName.
                                   otherPipelines.Add( $"definition {definitionId}" );
                            }
                     }

                     // Appended to every Reachable-true Detail, since no request here reads the
                     // force-push permission.
                     const string FORCE_PUSH_NOTE = " Force-push is a permission on Azure DevOps and is not readable here: deny 'Force push (rewrite history)' on the branch for everyone.";
                     // With no enabled policy, Reachable is true, because an empty list is a definite
                     // answer and not a failure.
                     if ( !anyEnabled )
                     {
                            return new EnforcementCheck( Reachable: true, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: true,
                                   Detail: $"Branch '{branch}' has no branch policy on Azure DevOps: nothing is required before a merge.{FORCE_PUSH_NOTE}" );
                     }
                     // One governing policy is enough; other blocking validations on the same
                     // branch are then not listed.
                     if ( governing )
                     {
                            return new EnforcementCheck( Reachable: true, Protected: true, RequiredCheckPresent: true, ForcePushForbidden: true,
                                   Detail: $"Branch '{branch}' requires the PelteRa governance pipeline (azure-pipelines-peltera-verify.yml) as a blocking build validation: enforcement is active at merge time.{FORCE_PUSH_NOTE}" );
                     }
                     // Example: a policy named "CI" and an unnamed one for definition 12 give "
                     // Its blocking build validations (CI, definition 12) run other pipelines."
                     string others = otherPipelines.Count > 0
                            ? " Its blocking build validations (" + string.Join( ", ", otherPipelines ) + ") run other pipelines."
                            : string.Empty;
                     // Protected is true yet RequiredCheckPresent is false: policies apply, but none of
                     // them requires the governance pipeline.
                     return new EnforcementCheck( Reachable: true, Protected: true, RequiredCheckPresent: false, ForcePushForbidden: true,
                            Detail: $"Branch '{branch}' has policies but no blocking build validation running azure-pipelines-peltera-verify.yml: a merge with findings is not refused.{others}{FORCE_PUSH_NOTE}" );
              }
              catch ( JsonException )
              {
                     // Only a failure to parse the whole policy body lands here; a missing "value"
                     // array is not an error and reads as no policy.
                     return new EnforcementCheck( Reachable: false, Protected: false, RequiredCheckPresent: false, ForcePushForbidden: false,
                            Detail: "Azure DevOps' answer about the branch policies could not be read.", ForcePushChecked: false );
              }
       }

       /// <summary>
       /// The configurations sit in the answer's "value" array; a root without one, or with a
       /// non-array there, yields nothing.
       /// </summary>
       private static IEnumerable<JsonElement> Policies( JsonElement root ) =>
              root.TryGetProperty( "value", out JsonElement value ) && value.ValueKind == JsonValueKind.Array
                     ? value.EnumerateArray()
                     : Enumerable.Empty<JsonElement>();

       /// <summary>
       /// A policy is a build validation when type.id equals BUILD_POLICY_TYPE, compared without
       /// regard to case.
       /// </summary>
       private static bool IsBuildPolicy( JsonElement policy ) =>
              policy.TryGetProperty( "type", out JsonElement type )
              && type.TryGetProperty( "id", out JsonElement typeId )
              && string.Equals( typeId.GetString(), BUILD_POLICY_TYPE, StringComparison.OrdinalIgnoreCase );

       private static string Decode( string segment ) => Uri.UnescapeDataString( segment );

       /// <summary>
       /// Returns the status and body instead of throwing on non-success answers, so ReadAsync can
       /// map each status to its own Detail.
       /// </summary>
       private async Task<( HttpStatusCode Status, string Body )> Get( string url, string token, CancellationToken cancellation )
       {
              using var request = new HttpRequestMessage( HttpMethod.Get, url );
              // The token goes in Basic auth with an empty user name: the header value is the
              // base64 of ":" followed by the token.
              request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue( "Basic",
                     Convert.ToBase64String( Encoding.ASCII.GetBytes( ":" + token ) ) );
              request.Headers.Accept.Add( new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue( "application/json" ) );
              request.Headers.UserAgent.Add( new System.Net.Http.Headers.ProductInfoHeaderValue( "PelteRa", "1.0" ) );
              try
              {
                     using HttpResponseMessage response = await m_http.SendAsync( request, cancellation ).ConfigureAwait( false );
                     // The body is read whatever the status, so the text of error answers reaches
                     // the caller too.
                     string content = await response.Content.ReadAsStringAsync( cancellation ).ConfigureAwait( false );
                     return ( response.StatusCode, content );
              }
              catch ( Exception ex ) when ( ex is HttpRequestException or TaskCanceledException )
              {
                     // A network error or the client timeout becomes status 0, which ReadAsync
                     // reports as unreachable; other exception types propagate.
                     return ( 0, ex.Message );
              }
       }
}
