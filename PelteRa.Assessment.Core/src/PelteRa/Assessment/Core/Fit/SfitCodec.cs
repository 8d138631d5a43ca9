/*
 * Stores the application data model as MessagePack bytes, either in memory or as a whole file. The
 * integer Key attributes fix each model's slot in the encoded data, so renumbering them breaks
 * files written earlier.
 */
using MessagePack;
namespace PelteRa.Assessment.Core.Fit;
[MessagePackObject]
public sealed class AppDataModel{
[Key(0)]public IEC62380_DataModel? Iec62380Data{get;set;}
[Key(1)]public MIL217_DataModel? Mil217Data{get;set;}
[Key(2)]public IEC61709_DataModel? Iec61709Data{get;set;}
}
public static class SfitCodec
{
    public static AppDataModel Deserialize(byte[] bytes) => MessagePackSerializer.Deserialize<AppDataModel>(bytes);
    public static byte[] Serialize(AppDataModel data) => MessagePackSerializer.Serialize(data);
    public static AppDataModel Load(string path)=>Deserialize(File.ReadAllBytes(path));
    public static void Save(AppDataModel data,string path)=>File.WriteAllBytes(path,Serialize(data));
}
