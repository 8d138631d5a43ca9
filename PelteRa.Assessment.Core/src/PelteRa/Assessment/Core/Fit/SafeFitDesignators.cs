/*
 * Checks component designators against per-type prefix patterns and rewrites any that fail so they
 * use a preferred prefix, logging each rewrite. Convert validates first and then picks a prefix
 * from the subtype table or the type table. It keeps the original number when it can and otherwise
 * takes the lowest free number. Each new name goes into the shared taken set, so later calls in a
 * batch avoid it.
 */
using System.Text.RegularExpressions;
namespace PelteRa.Assessment.Core.Fit;
public sealed record DesignatorLogEntry(string Original, string Converted, string Type, string Subtype, string Reason);
public static class SafeFitDesignators
{
    /// <summary>
    /// Patterns are anchored and case-sensitive, so r5 fails Resistor; Generic matches anything and
    /// has no preferred prefix.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,(string Regex,string Preferred)> Prefixes = new Dictionary<string,(string,string)>{
["Resistor"]=("^R\\d+[A-Z]?$","R"),["Capacitor"]=("^C\\d+[A-Z]?$","C"),["Diode"]=("^D\\d+[A-Z]?$","D"),["Inductor"]=("^L\\d+[A-Z]?$","L"),["Transistor"]=("^Q\\d+[A-Z]?$","Q"),["Optocoupler"]=("^OC\\d+[A-Z]?$","OC"),["Connector"]=("^J\\d+[A-Z]?$","J"),["SwitchKeyboard"]=("^(S|SW)\\d+[A-Z]?$","SW"),["Converter"]=("^CONV\\d+[A-Z]?$","CONV"),["Display"]=("^(DS|DISP|DISPLAY)\\d+[A-Z]?$","DISP"),["DiskDrive"]=("^DSK\\d+[A-Z]?$","DSK"),["MicrowavePiezoelectric"]=("^(MW|MICROW|PZ|PIEZO)\\d+[A-Z]?$","PZ"),["Optoelectronics"]=("^(DL|LED|LSR|PHD|LDR|OPTIC)\\d+[A-Z]?$","DL"),["Pcb"]=("^PCB\\d+[A-Z]?$","PCB"),["Protection"]=("^(D|PTC|VAR|F|ARR)\\d+[A-Z]?$","PTC"),["Relay"]=("^(K|RY|RLA)\\d+[A-Z]?$","K"),["Lamp"]=("^LAMP\\d+[A-Z]?$","LAMP"),["IntegratedCircuit"]=("^(IC|U)\\d+[A-Z]?$","U"),["Generic"]=(".*",""),
};
    /// <summary>
    /// Subtypes are looked up lower-cased and override the type's preferred prefix, e.g. Protection
    /// with subtype Fuse yields F instead of PTC.
    /// </summary>
    static readonly IReadOnlyDictionary<(string,string),string> SubtypePrefix=new Dictionary<(string,string),string>{
[("Protection","ptc")]="PTC",[("Protection","thermistor")]="PTC",[("Protection","varistor")]="VAR",[("Protection","mov")]="VAR",[("Protection","fuse")]="F",[("Protection","arrestor")]="ARR",[("Protection","arrester")]="ARR",[("Protection","tvs")]="D",[("Inductor","transformer")]="L",[("Inductor","bead")]="L",[("Inductor","choke")]="L",[("SwitchKeyboard","push")]="SW",[("SwitchKeyboard","keyboard")]="SW",[("IntegratedCircuit","")]="U",
};
    /// <summary>
    /// An unknown componentType falls back to a match-all pattern, so it always validates.
    /// </summary>
    public static bool Validate(string designator,string componentType)=>Regex.IsMatch(designator,Prefixes.TryGetValue(componentType,out var p)?p.Regex:".*");
    static string PreferredPrefix(string componentType,string subtype)=>!string.IsNullOrEmpty(subtype)&&SubtypePrefix.TryGetValue((componentType,subtype.ToLowerInvariant()),out var sp)?sp:Prefixes.TryGetValue(componentType,out var pp)?pp.Preferred:"";
    public static (string Normalized,DesignatorLogEntry? Change) Convert(string designator,string componentType,ISet<string>? taken=null,string subtype="")
    {
        taken??=new HashSet<string>();
        if(Validate(designator,componentType))return(designator,null);
        var pref=PreferredPrefix(componentType,subtype);if(string.IsNullOrEmpty(pref))return(designator,null);
        string norm;var m=NumberSuffix.Match(designator);
        // Keeps the digits and any trailing capital: a Resistor named RES5 becomes R5, or the
        // lowest free R-number if R5 is taken.
        if(m.Success){var cand=pref+m.Groups[1].Value+m.Groups[2].Value;norm=taken.Contains(cand)?NextFree(pref,taken,designator):cand;}
        else norm=NextFree(pref,taken,designator);
        // Designators that already validate return earlier without being recorded, so the caller
        // has to seed taken with existing names for clashes with them to be seen.
        taken.Add(norm);
        // Unknown types validate and return above, so this lookup always finds an entry; the
        // message quotes the type's pattern even when a subtype chose the prefix.
        var want=Prefixes[componentType].Regex;
        return(norm,new DesignatorLogEntry(designator,norm,componentType,subtype,$"SafeFit requires prefix matching '{want}'; '{designator}' does not match."));
    }
    /// <summary>
    /// Counts up from 1 and also skips the original designator; generated names carry no letter
    /// suffix.
    /// </summary>
    static string NextFree(string prefix,ISet<string> taken,string alsoExclude){int i=1;while(true){var c=prefix+i;if(!taken.Contains(c)&&c!=alsoExclude)return c;i++;}}
    static readonly Regex NumberSuffix=new(@"^[A-Za-z]+(\d+)([A-Z]?)$",RegexOptions.Compiled);
}
