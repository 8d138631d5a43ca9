namespace PelteRa.ViewModels.ToolPanes.Assessment;

/// <summary>A selectable phase: the text shown to the user and the value stored.</summary>
public sealed class PhaseOption
{
    public PhaseOption(string display, string value)
    {
        Display = display;
        Value = value;
    }

    public string Display { get; }

    public string Value { get; }

    /// <summary>
    /// Returns Display so a combo box bound without a display path shows the label, not the stored
    /// value.
    /// </summary>
    public override string ToString() => Display;
}
