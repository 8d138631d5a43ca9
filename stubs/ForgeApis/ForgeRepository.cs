// Stand-in data for the GitHub, GitLab and Azure DevOps REST APIs (not the real services): the hosted
// repositories and branch rules a test describes, from which ForgeApiStandIn computes its answers.
namespace ForgeApis;

/// <summary>
/// A hosted repository. Its path is "owner/repo" on GitHub, "group[/subgroup]/project" on GitLab and
/// "organisation/project/repo" on Azure DevOps; each service looks repositories up by its own form.
/// </summary>
public sealed class ForgeRepository
{
    public ForgeRepository(string path, params ForgeBranch[] branches)
    {
        Path = path;
        Branches = branches.ToList();
    }

    public string Path { get; }

    /// <summary>GitLab: "Pipelines must succeed" is on in the merge-request settings.</summary>
    public bool PipelineMustSucceed { get; init; }

    public List<ForgeBranch> Branches { get; }
}

/// <summary>A branch and the rules its service keeps for it.</summary>
public sealed class ForgeBranch
{
    public ForgeBranch(string name) => Name = name;

    public string Name { get; }

    /// <summary>
    /// Whether the branch has a protection rule (GitHub), a protected-branch entry (GitLab) or branch
    /// policies (Azure DevOps); an unprotected branch has none of the rules below.
    /// </summary>
    public bool Protected { get; init; } = true;

    /// <summary>Force pushes are allowed (GitHub, GitLab).</summary>
    public bool AllowForcePush { get; init; }

    /// <summary>GitHub: the status-check contexts the rule requires to pass.</summary>
    public List<string> RequiredChecks { get; } = new();

    /// <summary>Azure DevOps: the YAML files of the pipelines run as blocking build validations.</summary>
    public List<string> RequiredPipelines { get; } = new();

    /// <summary>Files at the branch head by repository path, e.g. ".gitlab-ci.yml".</summary>
    public Dictionary<string, string> Files { get; } = new();
}
