/*
 * Init-only record of converting attribute values to a target data type: value totals, failures,
 * warnings and derived choices, plus the converted values keyed by Guid, which only this assembly
 * can read.
 */
using System;
using System.Collections.Generic;
using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Models.Components.StructuredDocuments;

public sealed class AttributeConversionPlan
{
    public EAttributeDataType TargetType { get; init; }
    public EAttributeConversionVerdict Verdict { get; init; }
    public int TotalValues { get; init; }
    public int FailedValues { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DerivedChoices { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to an empty dictionary, so it is empty rather than null when no initializer sets
    /// it.
    /// </summary>
    internal IReadOnlyDictionary<Guid, object> ConvertedValues { get; init; } = new Dictionary<Guid, object>();
}
