using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PelteRa.Assessment.Core;

/// <summary>
/// Lättviktig XML-funktion för STRuctured <c>StructuredDocument</c>-dokument —
/// men ingen redigering av dokumentets <em>innehåll</em>.
///
/// <para><b>Identifiering.</b> <see cref="GetDocumentId"/> läser dokumentets
/// rot-<c>id</c>; <see cref="RegenerateDocumentId"/> ger dokumentet en ny unik
/// identifierare.</para>
///
/// <para><b>Normalisering.</b> Filen skrivs tillbaka i en kanonisk form (UTF-8 med
/// BOM, indentering, XML-deklaration) via en temporär fil som sedan ersätter
/// originalet.</para>
/// </summary>
public static class StrDocXmlEditor
{
    private const string Root = "StructuredDocument";
    private const string IdAttr = "id";

    /// <summary>
    /// Läs rot-<c>id</c> ur <c>.strdoc</c>/<c>.strtmpl</c>-XML-filen — eller
    /// <c>null</c> om filen inte kan läsas, roten inte är <c>StructuredDocument</c>
    /// eller rot-<c>id</c>-attributet saknas.
    /// </summary>
    public static string? GetDocumentId(string path)
    {
        try
        {
            return RootOrNull(XDocument.Load(path).Root)?.Attribute(IdAttr)?.Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Ge dokumentet ett nytt slumpat rot-<c>id</c> (GUID) och skriv filen tillbaka
    /// i kanonisk form (se <see cref="Normalize(string)"/>).  Returnerar det gamla
    /// (tomt om det saknades) och det nya <c>id</c>:t; kastar
    /// <see cref="InvalidDataException"/> om roten inte är <c>StructuredDocument</c>.
    /// </summary>
    public static (string OldId, string NewId) RegenerateDocumentId(string path)
    {
        // Whitespace is preserved on load, but the writer still indents on save, so the layout can
        // differ from Normalize, which loads without it.
        var doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        var root = RootOrNull(doc.Root)
            ?? throw new InvalidDataException("Not a StructuredDocument (root element is not <StructuredDocument>).");

        var oldId = root.Attribute(IdAttr)?.Value ?? string.Empty;
        // Format "D" gives the hyphenated 36-character lowercase form.
        var newId = Guid.NewGuid().ToString("D");
        root.SetAttributeValue(IdAttr, newId);
        SaveAtomic(doc, path);
        return (oldId, newId);
    }

    /// <summary>
    /// Normalisera <c>.strdoc</c>/<c>.strtmpl</c>-XML-filen i kanonisk form: UTF-8
    /// med BOM, indentering och XML-deklaration.  Returnerar <c>false</c> om filen
    /// inte kan läsas eller roten inte är <c>StructuredDocument</c>.
    /// </summary>
    public static bool Normalize(string path)
    {
        try
        {
            var doc = XDocument.Load(path);
            // Rejected before any write, so a file with a different root is never rewritten.
            if (RootOrNull(doc.Root) is null)
            {
                return false;
            }
            SaveAtomic(doc, path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static XElement? RootOrNull(XElement? root)
    {
        // Only the local name is compared, so a StructuredDocument root in any namespace is
        // accepted.
        return root is not null && string.Equals(root.Name.LocalName, Root, StringComparison.Ordinal)
            ? root
            : null;
    }

    /// <summary>
    /// XML-skrivning i kanonisk form (UTF-8 med BOM, indentering, XML-deklaration)
    /// via en temporär fil som sedan ersätter målfilen.
    /// </summary>
    internal static void SaveAtomicDocument(XDocument doc, string path)
    {
        SaveAtomic(doc, path);
    }

    private static void SaveAtomic(XDocument doc, string path)
    {
        // The unique suffix puts the temp file beside the target, so concurrent saves never share
        // a temp file and the Move stays on the same volume.
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
            Indent = true,
            OmitXmlDeclaration = false, // med XML-deklaration.
        };
        // The writer must be disposed before the Move, so the temp file is flushed and closed
        // first.
        using (var writer = XmlWriter.Create(tmp, settings))
        {
            doc.Save(writer);
        }
        // File.Move without overwrite throws when the target exists, hence the delete; between the
        // delete and the move the target briefly does not exist.
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }
        System.IO.File.Move(tmp, path);
    }
}
