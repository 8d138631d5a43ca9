using PelteRa.ViewModels.Dialogs.AI.Markdown;

namespace PelteRa.ViewModels.Dialogs.AI;

/// <summary>
/// Finds the fenced code blocks of an assistant reply, so each can be offered as a file to
/// save. The blocks are the ones the chat's <see cref="MarkdownParser"/> renders as code.
/// </summary>
public static class CodeBlockExtractor
{
    #region Public methods

    /// <summary>
    /// The fenced code blocks of <paramref name="markdown"/> in reply order: the language named
    /// after the opening fence, the block text, and the file extension (with its dot) that
    /// language is saved under. An unknown or missing language is saved as ".txt".
    /// </summary>
    public static IEnumerable<(string Language, string Content, string Extension)> Extract(string? markdown)
    {
        foreach (var block in MarkdownParser.Parse(markdown))
        {
            if (block is MdCode code)
            {
                // Only the first word names the language: "python title=x" is Python.
                var language = code.Language.Split(' ', 2)[0].Trim();
                yield return (language, code.Text, ExtensionFor(language));
            }
        }
    }

    #endregion

    #region Private/Protected

    private static string ExtensionFor(string language) => language.ToLowerInvariant() switch
    {
        "cs" or "csharp" or "c#" => ".cs",
        "py" or "python" => ".py",
        "js" or "javascript" => ".js",
        "ts" or "typescript" => ".ts",
        "json" => ".json",
        "xml" or "strdoc" => ".xml",
        "html" or "htm" => ".html",
        "css" => ".css",
        "sql" => ".sql",
        "md" or "markdown" => ".md",
        "yaml" or "yml" => ".yaml",
        "sh" or "bash" or "shell" or "zsh" => ".sh",
        "bat" or "batch" or "cmd" => ".cmd",
        "ps1" or "powershell" or "pwsh" => ".ps1",
        "cpp" or "c++" or "cxx" => ".cpp",
        "c" => ".c",
        "h" => ".h",
        "java" => ".java",
        "go" => ".go",
        "rs" or "rust" => ".rs",
        "php" => ".php",
        "rb" or "ruby" => ".rb",
        "swift" => ".swift",
        "csv" => ".csv",
        _ => ".txt"
    };

    #endregion
}
