using System;
using System.IO;
using PelteRa.Assessment.Core.Fit;
using PelteRa.Assessment.Core.Fmea;
using PelteRa.Assessment.Core.Fta;

namespace PelteRa.Assessment.Core;

/// <summary>
/// Decodes the per-tool assessment artefacts (.sfit / .sfmea / .fta / .strdoc) into the viewer's
/// JSON model. Each decoder projects the artefact with the tool's own encoder (SfitJsonBridge /
/// SfmeaJsonBridge / FtaJsonBridge); the .strdoc path goes through StrDocXml.
/// </summary>
public static class AssessmentArtifactJson
{
    /// <summary>The tool-native JSON (pretty printed) plus a short label and the item count the
    /// viewer puts in its status line.</summary>
    public readonly record struct Decoded(string Kind, string Unit, int Count, string Json);

    /// <summary>True for the extensions this adapter decodes; anything else is the caller's.</summary>
    public static bool IsArtifact(string path)
    {
        // Ext lower-cases the extension, so the match ignores case.
        return Ext(path) is ".sfit" or ".sfmea" or ".fta" or ".strdoc";
    }

    /// <summary>Decodes one artefact into the viewer's JSON model. Throws NotSupportedException for
    /// an unknown extension; extension dispatch is exact, so a misnamed file is reported, never
    /// half-decoded.</summary>
    public static Decoded Decode(string path)
    {
        // Dispatch is on the extension only. The file content is not checked before the loader for
        // that kind is called.
        switch (Ext(path))
        {
            case ".sfit":
            {
                // Load errors from the per-tool loaders are passed on to the caller unchanged.
                var nav = SfitProject.Load(path);
                return new Decoded("FIT reliability prediction (.sfit)", "component",
                    nav.ComponentCount(), SfitJsonBridge.ToJson(nav, indented: true));
            }
            case ".sfmea":
            {
                var nav = SfmeaProject.Load(path);
                return new Decoded("FMEA (.sfmea)", "row",
                    nav.ItemCount(), SfmeaJsonBridge.ToJson(nav, indented: true));
            }
            case ".fta":
            {
                var nav = FtaProject.Load(path);
                return new Decoded("fault tree (.fta)", "node",
                    nav.NodeCount(), FtaJsonBridge.ToJson(nav, indented: true));
            }
            case ".strdoc":
                // The .strdoc path reads the file by path twice, once to count items and once to
                // build the JSON, instead of going through a navigator.
                return new Decoded("StructuredDocument (.strdoc)", "item",
                    StrDocXml.ItemCount(path), StrDocXml.ToJson(path));
            default:
                throw new NotSupportedException("Not a decodable assessment artefact: " + path);
        }
    }

    /// <summary>
    /// Path.GetExtension keeps the leading dot, and it returns an empty string when the path has no
    /// extension, which then lands in the default case.
    /// </summary>
    private static string Ext(string path) => Path.GetExtension(path).ToLowerInvariant();
}
