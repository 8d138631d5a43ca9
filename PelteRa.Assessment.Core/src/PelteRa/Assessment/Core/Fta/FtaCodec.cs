using MessagePack;

namespace PelteRa.Assessment.Core.Fta;

/// <summary>
/// MessagePack codec for .fta files.
/// .fta 파일용 MessagePack 코덱.
/// </summary>
public static class FtaCodec
{
    /// <summary>Decodes an already-read .fta buffer.
    /// 이미 읽어 들인 .fta 버퍼를 디코딩합니다.
    /// 이미 읽은 .fta 버퍼를 디코딩합니다.</summary>
    public static AppDataModel Deserialize(byte[] bytes) =>
        MessagePackSerializer.Deserialize<AppDataModel>(bytes);

    /// <summary>
    /// The layout follows AppDataModel's MessagePack attributes; changing their keys changes what
    /// older .fta files decode to.
    /// </summary>
    public static byte[] Serialize(AppDataModel data) =>
        MessagePackSerializer.Serialize(data);

    public static AppDataModel Load(string path) =>
        Deserialize(File.ReadAllBytes(path));

    /// <summary>
    /// The file is written in one call but is not replaced atomically, so a failure partway can
    /// leave a partial file.
    /// </summary>
    public static void Save(AppDataModel data, string path) =>
        File.WriteAllBytes(path, Serialize(data));
}
