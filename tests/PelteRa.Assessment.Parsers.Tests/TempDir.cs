/*
 * Test base class that gives each instance its own temporary folder. Write puts text or bytes into
 * a file there and returns the full path, and Dispose deletes the folder with everything in it.
 */
namespace PelteRa.Assessment.Parsers.Tests;

/// <summary>A fresh temporary folder per test, removed afterwards.</summary>
public abstract class TempDir : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("peltera-parsers-").FullName;

    protected string Write(string name, string text) { var p = Path.Combine(Root, name); File.WriteAllText(p, text); return p; }

    protected string Write(string name, byte[] data) { var p = Path.Combine(Root, name); File.WriteAllBytes(p, data); return p; }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
