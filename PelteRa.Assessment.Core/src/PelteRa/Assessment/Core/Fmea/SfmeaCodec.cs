/*
 * Converts a ProjectFileModel to and from MessagePack bytes with the contractless resolver, and
 * Load and Save wrap those conversions around whole-file reads and writes.
 */
using System.IO;
using MessagePack;
using MessagePack.Resolvers;

namespace PelteRa.Assessment.Core.Fmea;

/// <summary>
/// Native SFMEA blob IO — plain MessagePack of <see cref="ProjectFileModel"/> with the
/// ContractlessStandardResolver.
/// </summary>
public static class SfmeaCodec
{
    /// <summary>
    /// Uses the same resolver options as Serialize, so its bytes read back here.
    /// </summary>
    public static ProjectFileModel Deserialize(byte[] bytes) =>
        MessagePackSerializer.Deserialize<ProjectFileModel>(bytes, ContractlessStandardResolver.Options);

    public static byte[] Serialize(ProjectFileModel data) =>
        MessagePackSerializer.Serialize(data, ContractlessStandardResolver.Options);

    /// <summary>
    /// Reads the whole file into memory before decoding.
    /// </summary>
    public static ProjectFileModel Load(string path) => Deserialize(File.ReadAllBytes(path));

    /// <summary>
    /// WriteAllBytes replaces any existing file at path.
    /// </summary>
    public static void Save(ProjectFileModel data, string path) => File.WriteAllBytes(path, Serialize(data));
}
