/*
 * Lays out the image as the header, then sector 0 holding the FAT, then sector 1 holding the
 * directory, then stream data from sector 2. Build grows the FAT and the directory entries as it
 * appends each stream to body.
 */
using System.Text;

namespace PelteRa.Assessment.Parsers.Tests;

/// <summary>Writes a minimal OLE2 compound file (512-byte sectors, one FAT sector, one directory
/// sector) so tests can build .SchDoc and .doc inputs. Streams are padded to the 4096-byte mini
/// cutoff so every stream is FAT-chained.</summary>
internal static class CompoundFileWriter
{
    private const int SECTOR = 512;
    private const uint END = 0xFFFFFFFE, FREE = 0xFFFFFFFF, FATSECT = 0xFFFFFFFD;

    public static byte[] Build(params (string Name, byte[] Data)[] streams)
    {
        // Entry 0 marks the FAT's own sector, and entry 1 ends the one-sector directory chain, so
        // streams start at sector 2.
        var fat = new List<uint> { FATSECT, END };
        var dir = new byte[SECTOR];
        var body = new MemoryStream();
        WriteEntry(dir, 0, "Root Entry", 5, END, 0, child: 1, right: FREE);
        for (int i = 0; i < streams.Length; i++)
        {
            byte[] data = streams[i].Data;
            // 100 bytes rounds up to 512, then the floor raises it to 4096, which is eight
            // sectors; 5000 bytes gives 5120, which is ten sectors.
            int padded = Math.Max(4096, (data.Length + SECTOR - 1) / SECTOR * SECTOR);
            uint start = (uint)fat.Count;
            for (int s = 0; s < padded / SECTOR; s++)
                fat.Add(s == padded / SECTOR - 1 ? END : (uint)fat.Count + 1);
            body.Write(data);
            body.Write(new byte[padded - data.Length]);
            // Type 2 is a stream. Each entry's right sibling is the next entry. The recorded size
            // is the padded length, which keeps every stream at or above the cutoff.
            WriteEntry(dir, i + 1, streams[i].Name, 2, start, padded, child: FREE, right: i + 1 < streams.Length ? (uint)(i + 2) : FREE);
        }

        var header = new byte[SECTOR];
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(header, 0);
        // These fields set version 3, the byte-order mark, 512-byte sectors (shift 9) and 64-byte
        // mini sectors (shift 6).
        Put16(header, 24, 0x3E); Put16(header, 26, 3); Put16(header, 28, 0xFFFE);
        Put16(header, 30, 9); Put16(header, 32, 6);
        Put32(header, 44, 1); Put32(header, 48, 1); Put32(header, 56, 4096);
        Put32(header, 60, END); Put32(header, 68, END);
        // Only the first of the 109 DIFAT slots is used, and it points at FAT sector 0.
        for (int i = 0; i < 109; i++) Put32(header, 76 + i * 4, i == 0 ? 0 : FREE);

        var fatSector = new byte[SECTOR];
        for (int i = 0; i < SECTOR / 4; i++) Put32(fatSector, i * 4, i < fat.Count ? fat[i] : FREE);

        var file = new MemoryStream();
        file.Write(header); file.Write(fatSector); file.Write(dir); file.Write(body.ToArray());
        return file.ToArray();
    }

    private static void WriteEntry(byte[] dir, int index, string name, byte type, uint start, long size, uint child, uint right)
    {
        // Entries are 128 bytes each, so the single directory sector fits the root and at most
        // three streams.
        int off = index * 128;
        byte[] n = Encoding.Unicode.GetBytes(name);
        n.CopyTo(dir, off);
        // The length counts the UTF-16 name bytes plus a two-byte terminator.
        Put16(dir, off + 64, n.Length + 2);
        dir[off + 66] = type;
        dir[off + 67] = 1;
        Put32(dir, off + 68, FREE); Put32(dir, off + 72, right); Put32(dir, off + 76, child);
        Put32(dir, off + 116, start);
        BitConverter.GetBytes((ulong)size).CopyTo(dir, off + 120);
    }

    public static void Put16(byte[] b, int off, int v) => BitConverter.GetBytes((ushort)v).CopyTo(b, off);
    public static void Put32(byte[] b, int off, uint v) => BitConverter.GetBytes(v).CopyTo(b, off);
}
