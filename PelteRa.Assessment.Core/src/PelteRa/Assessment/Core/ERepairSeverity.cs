/*
 * Three repair severity levels with implicit values from Info at zero.
 */
namespace PelteRa.Assessment.Core;

public enum ERepairSeverity { Info, Warning, Error }
