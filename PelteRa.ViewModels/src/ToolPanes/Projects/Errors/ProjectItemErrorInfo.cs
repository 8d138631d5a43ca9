using System;

using PelteRa.Models.Issues;
using PelteRa.ViewModels.Services.Errors;

namespace PelteRa.ViewModels.ToolPanes.Projects.Errors;

/// <summary>
/// <see cref="IErrorInfo"/> implementation 
/// for the concerned project item.
/// </summary>
internal class ProjectItemErrorInfo : ErrorInfoBase
{
	/// <inheritdoc />
	public override IErrorSource Source { get; }


	/// <summary>
	/// Ctor.
	/// </summary>
	public ProjectItemErrorInfo(
		EIssueSeverity type,
		string description,
		IErrorSource source,
		Action? goToError,
		string? detailedInfo = null,
		object? tag = null)
		: base(
			  type,
			  description,
			  goToError,
			  detailedInfo,
			  tag)
	{
		// The source is fixed at construction; the base class receives every other field.
		Source = source;
	}
}
