#nullable enable

namespace PelteRa.Assessment.Core.Fit;

/// <summary>
/// Component metadata with FIT rate (Failures In Time per 10^9 hours).
/// </summary>
public readonly record struct ComponentInfo(
    string Family,
    int? TypeId,
    int? EnvironmentId,
    double Fit);
