// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Xml;
using System.Xml.Linq;
using Utilities.DotNet.Exceptions;

namespace Utilities.DotNet.XML;

/// <summary>
/// Error found while processing an XML file, located at the XML node where it was found.
/// </summary>
public class XmlFileProcessingException : FileProcessingException
{
    /// <summary>
    /// Creates the exception for <paramref name="node"/>; its file and line are taken from the node when
    /// the document was loaded with base URI and line information.
    /// </summary>
    public XmlFileProcessingException(string message, XObject? node, Exception? innerException = null)
        : base(message, GetFilePath(node), GetLineNumber(node), innerException)
    {
    }

    private static string? GetFilePath(XObject? node)
    {
        string? baseUri = node?.BaseUri;
        if (string.IsNullOrEmpty(baseUri))
        {
            return null;
        }

        return Uri.TryCreate(baseUri, UriKind.Absolute, out Uri? uri) && uri.IsFile ? uri.LocalPath : baseUri;
    }

    private static int GetLineNumber(XObject? node)
    {
        return node is IXmlLineInfo lineInfo && lineInfo.HasLineInfo() ? lineInfo.LineNumber : 0;
    }
}
