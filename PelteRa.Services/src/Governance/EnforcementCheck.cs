namespace PelteRa.Services.Governance
{
	/// <summary>
	/// The outcome of verifying that the base branch is enforced at the origin: reachable,
	/// protected, with the required check present and force pushes forbidden. Detail describes
	/// the result.
	/// </summary>
	public sealed record EnforcementCheck(
		bool Reachable,
		bool Protected,
		bool RequiredCheckPresent,
		bool ForcePushForbidden,
		string Detail,
		bool ForcePushChecked = true)
	{
		/// <summary>True when every condition holds.</summary>
		public bool IsEnforced => Reachable && Protected && RequiredCheckPresent && ForcePushForbidden;
	}
}
