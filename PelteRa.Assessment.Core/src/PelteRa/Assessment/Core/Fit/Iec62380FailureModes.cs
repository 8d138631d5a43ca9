using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Fit;

/// <summary>
/// A single failure mode candidate. Ratios for a given
/// <see cref="Iec62380FailureModes.For"/> call sum to 1.0 so callers can
/// multiply FIT (or any other rate) by <see cref="Ratio"/> to get
/// the per-mode contribution.
/// </summary>
public readonly record struct FailureMode(string Mode, double Ratio);

/// <summary>
/// IEC TR 62380 failure-mode ratios per component family.
/// </summary>
/// <remarks>
/// <para>
/// Generic (unrecognised family) components fall back to a 100 %
/// "functional failure" mode so the SPFM / LFM computation still
/// has a defined numerator contribution.
/// </para>
/// </remarks>
public static class Iec62380FailureModes
{
    private const string Short = "Short circuit";
    private const string Open = "Open circuit";
    private const string Drift = "Drift";
    private const string OpenContact = "Open / intermittent contact";
    private const string StuckSupply = "Stuck at supply";
    private const string StuckGround = "Stuck at ground";
    private const string Functional = "Functional failure";

    /// <summary>
    /// Lookup failure-mode ratios for a family / type pair.
    /// </summary>
    /// <param name="family">Component family name (case-sensitive, surrounding whitespace ignored).</param>
    /// <param name="typeId">
    /// The component's <c>TypeId</c>; used for families where the
    /// failure-mode distribution depends on the sub-type.
    /// </param>
    /// <param name="environmentId">
    /// IEC TR 62380 environment id; the integrated-circuit failure-mode
    /// distribution depends on it.
    /// </param>
    /// <returns>
    /// A non-null list of <see cref="FailureMode"/>. Sum of
    /// <c>Ratio</c> is exactly 1.0 (within float tolerance) for
    /// every shipped family.
    /// </returns>
    public static IReadOnlyList<FailureMode> For(string? family, int? typeId = null, int? environmentId = null)
    {
        // A null family becomes an empty key after trimming, and an empty key falls through to the
        // generic functional-failure arm. Matching stays case-sensitive, so "resistor" also lands
        // on the generic arm.
        var key = (family ?? string.Empty).Trim();
        // A missing type id maps to -1. No switch below has an arm for -1, so a null type id
        // always gets each family's default distribution.
        var tid = typeId ?? -1;

        // Each arm builds a new list on every call, so a caller that casts and mutates a result
        // cannot affect later lookups.
        return key switch
        {
            "Resistor" => Resistor(tid),
            "Capacitor" => Capacitor(tid),
            "Diode" => Diode(tid),
            "Transistor" => Transistor(tid),
            "Inductor" => M((Short, 0.8), (Open, 0.2)),
            "Optocoupler" => M((Open, 0.5), (Short, 0.1), (Drift, 0.4)),
            "Optoelectronics" => M((Open, 0.5), (Short, 0.1), (Drift, 0.4)),
            "IntegratedCircuit" => IntegratedCircuit(environmentId),
            "Connector" => M((OpenContact, 0.8), (Short, 0.2)),
            "SwitchKeyboard" => M((OpenContact, 0.8), (Short, 0.2)),
            "Relay" => M((Short, 0.5), (Open, 0.5)),
            "Protection" => Protection(tid),
            "MicrowavePiezoelectric" => M(("Frequency drift", 0.6), (Open, 0.4)),
            "Pcb" => M((Open, 1.0)),
            "Lamp" => M((Open, 1.0)),
            "Display" => M((Functional, 1.0)),
            "Converter" => M((Functional, 1.0)),
            "DiskDrive" => M((Functional, 1.0)),
            // Unrecognised family — generic "any failure" mode so the
            // safety argument still has a denominator contribution.
            _ => M((Functional, 1.0))
        };
    }

    /// <summary>
    /// Capacitor type ids outside 0–8 fall back to the same 10 % short / 90 % open split used for
    /// types 0, 5 and 6.
    /// </summary>
    private static IReadOnlyList<FailureMode> Capacitor(int t) => t switch
    {
        0 => M((Short, 0.1), (Open, 0.9)),
        1 => M((Short, 0.7), (Open, 0.1), (Drift, 0.2)),
        2 => M((Short, 0.9), (Open, 0.1)),
        3 => M((Short, 0.8), (Open, 0.2)),
        4 => M((Short, 0.3), (Open, 0.3), (Drift, 0.4)),
        5 => M((Short, 0.1), (Open, 0.9)),
        6 => M((Short, 0.1), (Open, 0.9)),
        7 => M((Short, 0.4), (Open, 0.1), (Drift, 0.5)),
        8 => M((Short, 0.7), (Open, 0.1), (Drift, 0.2)),
        _ => M((Short, 0.1), (Open, 0.9))
    };

    /// <summary>
    /// Only resistor types 0, 5 and 6 have their own split. Every other type id, including -1, is
    /// treated as 100 % open.
    /// </summary>
    private static IReadOnlyList<FailureMode> Resistor(int t) => t switch
    {
        0 => M((Short, 0.4), (Open, 0.6)),
        5 => M((Drift, 0.6), (Open, 0.4)),
        6 => M((Drift, 0.2), (Open, 0.8)),
        _ => M((Open, 1.0))
    };

    /// <summary>
    /// Diode types 6 and 12 share one distribution. All other types, including -1, use 80 % short /
    /// 20 % open.
    /// </summary>
    private static IReadOnlyList<FailureMode> Diode(int t) => t switch
    {
        2 => M((Short, 0.7), (Open, 0.2), ("Zener voltage drift", 0.1)),
        6 or 12 => M(("Forward leakage current drift", 0.6), (Short, 0.2), (Open, 0.2)),
        _ => M((Short, 0.8), (Open, 0.2))
    };

    /// <summary>
    /// Only transistor types 1 and 5 get the 95/5 split; every other type id gets 85/15.
    /// </summary>
    private static IReadOnlyList<FailureMode> Transistor(int t) => (t == 1 || t == 5)
        ? M((Short, 0.95), (Open, 0.05))
        : M((Short, 0.85), (Open, 0.15));

    /// <summary>
    /// A null environment id is read as 0 and so gets the 50/50 stuck-at split. Only a non-zero id
    /// selects the open-dominant split.
    /// </summary>
    private static IReadOnlyList<FailureMode> IntegratedCircuit(int? env) =>
        env.GetValueOrDefault() != 0
            ? M((Open, 0.9), (StuckSupply, 0.05), (StuckGround, 0.05))
            : M((StuckSupply, 0.5), (StuckGround, 0.5));

    /// <summary>
    /// Protection types 4 and 6 are fully open. Ids beyond 6 or below 0 get an even short/open
    /// split.
    /// </summary>
    private static IReadOnlyList<FailureMode> Protection(int t) => t switch
    {
        0 or 1 or 2 or 3 => M((Short, 0.8), (Open, 0.2)),
        4 => M((Open, 1.0)),
        5 => M((Short, 0.6), (Open, 0.4)),
        6 => M((Open, 1.0)),
        _ => M((Short, 0.5), (Open, 0.5))
    };

    /// <summary>
    /// Ratios are not checked or normalised here. The sum-to-1.0 guarantee rests entirely on the
    /// literals written at each call site.
    /// </summary>
    private static IReadOnlyList<FailureMode> M(params (string Mode, double Ratio)[] modes)
    {
        var list = new List<FailureMode>(modes.Length);
        foreach (var (mode, ratio) in modes)
        {
            list.Add(new FailureMode(mode, ratio));
        }
        return list;
    }
}
