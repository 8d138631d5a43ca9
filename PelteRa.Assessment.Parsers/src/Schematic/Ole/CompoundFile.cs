/*
 * Reads an OLE compound file (CFB) held in memory so that named streams can be extracted. The
 * constructor does all the parsing: it checks the signature and header, gathers FAT sector numbers
 * from the header DIFAT slots and the DIFAT chain, and builds the FAT. It then reads the directory
 * through the FAT, loads the mini-stream from the root entry's chain and reads the mini-FAT. After
 * construction every field is read-only, and GetStream only looks up a directory entry and follows
 * either the FAT or the mini-FAT chain. Every chain walk is capped by a step count, so a looping
 * chain still terminates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelteRa.Assessment.Parsers.Schematic.Ole
{
    // Minimal CFB (Compound File Binary) reader — enough to pull named streams out of a
    // binary compound-file container.

    /// <summary>
    /// Reads the CFB header, sector chains (FAT), mini-stream chains (mini-FAT) and the
    /// directory. Streams at or above the header's mini cutoff are fat-chained; smaller ones
    /// live in the mini-stream container and are reassembled from mini sectors.
    /// </summary>
    internal sealed class CompoundFile
    {
        private const uint ENDOFCHAIN = 0xFFFFFFFE;
        /// <summary>
        /// Sector numbers above this value are CFB special markers (free, end of chain, FAT or
        /// DIFAT), and every chain loop stops on reaching one.
        /// </summary>
        private const uint MAXREGSECT = 0xFFFFFFFA;

        private readonly byte[] _data;
        private readonly int _sectorSize;
        private readonly int _miniSectorSize;
        private readonly int _sectorCount;
        private readonly uint _miniCutoff;
        private readonly uint[] _fat;
        private readonly uint[] _miniFat;
        private readonly byte[] _miniStream;
        private readonly List<DirEntry> _dir = new();

        public CompoundFile(byte[] data)
        {
            _data = data;
            if (!IsCompoundFile(data))
                throw new InvalidDataException("Not an OLE compound file.");
            // The header is 512 bytes, and every header read below lies within that range.
            if (data.Length < 512)
                throw new InvalidDataException("Truncated compound file header.");

            int sectorShift = ReadU16(30);
            int miniSectorShift = ReadU16(32);
            // Only 512- or 4096-byte sectors with 64-byte mini sectors are accepted.
            if ((sectorShift != 9 && sectorShift != 12) || miniSectorShift != 6)
                throw new InvalidDataException("Unsupported compound file sector size.");

            _sectorSize = 1 << sectorShift;
            _miniSectorSize = 1 << miniSectorShift;
            // This excludes the header, and a partial trailing sector still counts: with 512-byte
            // sectors, a 2100-byte file gives 2099 / 512 = 4. The value then bounds loop guards
            // and the FAT sector list.
            _sectorCount = (data.Length - 1) / _sectorSize;
            uint dirStart = ReadU32(48);
            _miniCutoff = ReadU32(56);
            uint miniFatStart = ReadU32(60);
            uint miniFatCount = ReadU32(64);
            uint difatStart = ReadU32(68);

            // DIFAT: first 109 entries live in the header, the rest in a sector chain.
            var fatSectors = new List<uint>();
            for (int i = 0; i < 109; i++)
            {
                uint sect = ReadU32(76 + i * 4);
                // Markers and sectors that do not fit wholly inside the data are skipped, and the
                // list is capped at _sectorCount.
                if (IsFullSector(sect) && fatSectors.Count < _sectorCount) fatSectors.Add(sect);
            }
            // The last 4 bytes of each DIFAT sector point to the next DIFAT sector, which leaves
            // 127 entries in a 512-byte sector.
            int perSector = _sectorSize / 4 - 1;
            uint difat = difatStart;
            // The guard stops a cyclic DIFAT chain after _sectorCount steps.
            for (int guard = 0; difat <= MAXREGSECT && guard < _sectorCount; guard++)
            {
                if (!IsFullSector(difat)) break;
                int off = SectorOffset(difat);
                for (int i = 0; i < perSector; i++)
                {
                    uint sect = ReadU32(off + i * 4);
                    if (IsFullSector(sect) && fatSectors.Count < _sectorCount) fatSectors.Add(sect);
                }
                difat = ReadU32(off + perSector * 4);
            }

            // Build the FAT.
            int perFatSector = _sectorSize / 4;
            // For example, 2 FAT sectors of 512 bytes give 2 * 128 = 256 FAT entries.
            int total = fatSectors.Count * perFatSector;
            _fat = new uint[total];
            int n = 0;
            foreach (uint s in fatSectors)
            {
                int off = SectorOffset(s);
                for (int i = 0; i < perFatSector; i++) _fat[n++] = ReadU32(off + i * 4);
            }

            // Directory stream.
            byte[] dirData = ReadChain(dirStart, long.MaxValue);
            // Directory entries are 128 bytes each, and a trailing fragment shorter than 128 bytes
            // is ignored.
            for (int off = 0; off + 128 <= dirData.Length; off += 128)
            {
                byte type = dirData[off + 66];
                if (type == 0) continue; // unallocated
                // The UTF-16 name length at offset 64 includes the 2-byte terminator, which is
                // dropped. It is capped at the 64-byte name field.
                int nameLen = Math.Min((int)BitConverter.ToUInt16(dirData, off + 64), 64);
                string name = nameLen > 2 ? Encoding.Unicode.GetString(dirData, off, nameLen - 2) : string.Empty;
                _dir.Add(new DirEntry
                {
                    Name = name,
                    Type = type,
                    Start = BitConverter.ToUInt32(dirData, off + 116),
                    Size = (long)BitConverter.ToUInt64(dirData, off + 120),
                });
            }

            // Mini-stream container = the root entry's chain.
            DirEntry root = _dir.Find(e => e.Type == 5);
            // List.Find on a struct list returns a default entry with Type 0 when no root (type 5)
            // exists, hence the second type check.
            _miniStream = root.Type == 5 ? ReadChain(root.Start, root.Size) : Array.Empty<byte>();

            // Mini-FAT.
            var miniFat = new List<uint>();
            // long.MaxValue disables trimming, so the whole mini-FAT chain is read.
            byte[] mfData = miniFatCount > 0 ? ReadChain(miniFatStart, long.MaxValue) : Array.Empty<byte>();
            for (int off = 0; off + 4 <= mfData.Length; off += 4)
                miniFat.Add(BitConverter.ToUInt32(mfData, off));
            _miniFat = miniFat.ToArray();
        }

        /// <summary>Returns the stream bytes for the named entry, or null if absent.</summary>
        public byte[] GetStream(string name)
        {
            // Only stream entries (type 2) with an exact, case-sensitive name match are returned,
            // and the first match wins. A size below the cutoff selects the mini-stream.
            foreach (DirEntry e in _dir)
                if (e.Type == 2 && e.Name == name)
                    return e.Size < _miniCutoff ? ReadMiniChain(e.Start, e.Size)
                                                : ReadChain(e.Start, e.Size);
            return null;
        }

        private byte[] ReadChain(uint start, long limit)
        {
            using var ms = new MemoryStream();
            uint sect = start;
            // The loop stops at a marker, at a sector beyond the FAT, or after _sectorCount + 1
            // steps. Sectors that lie past the end of the data are skipped, but the chain is still
            // followed.
            for (int guard = 0; sect <= MAXREGSECT && guard <= _sectorCount; guard++)
            {
                int off = SectorOffset(sect);
                if (off >= 0)
                {
                    // The final sector may be shorter than _sectorSize when the file is truncated.
                    int len = Math.Min(_sectorSize, _data.Length - off);
                    if (len > 0) ms.Write(_data, off, len);
                }
                if (sect >= _fat.Length) break;
                sect = _fat[sect];
            }
            return Trim(ms.ToArray(), limit);
        }

        private byte[] ReadMiniChain(uint start, long size)
        {
            using var ms = new MemoryStream();
            uint sect = start;
            // This bounds the walk to the number of mini sectors in the container plus one.
            int maxMiniSectors = _miniStream.Length / _miniSectorSize + 1;
            for (int guard = 0; sect <= MAXREGSECT && guard <= maxMiniSectors; guard++)
            {
                // Mini sector offsets are relative to the mini-stream, not the file: sector 3
                // starts at byte 192.
                long off = (long)sect * _miniSectorSize;
                if (off < _miniStream.Length)
                {
                    int len = Math.Min(_miniSectorSize, _miniStream.Length - (int)off);
                    if (len > 0) ms.Write(_miniStream, (int)off, len);
                }
                if (sect >= _miniFat.Length) break;
                sect = _miniFat[sect];
            }
            return Trim(ms.ToArray(), size);
        }

        private static byte[] Trim(byte[] all, long limit)
        {
            // A negative limit, or a limit at or beyond the chain length, returns the bytes
            // unchanged, so a short chain yields fewer bytes than requested.
            if (limit < all.Length && limit >= 0) Array.Resize(ref all, (int)limit);
            return all;
        }

        // Sector N lives (N+1)*sectorSize bytes in — the header counts as sector -1.
        // Returns -1 for a sector that starts past the end of the data.
        private int SectorOffset(uint sector)
        {
            // With 512-byte sectors, sector 0 is at 512 and sector 2 at 1536. Using long keeps
            // large sector numbers from overflowing.
            long off = (long)_sectorSize + (long)sector * _sectorSize;
            return off < _data.Length ? (int)off : -1;
        }

        private bool IsFullSector(uint sector)
        {
            if (sector > MAXREGSECT) return false;
            long off = (long)_sectorSize + (long)sector * _sectorSize;
            // This is stricter than SectorOffset: the whole sector must fit inside the data.
            return off + _sectorSize <= _data.Length;
        }

        private int ReadU16(int off) => BitConverter.ToUInt16(_data, off);

        private uint ReadU32(int off) => BitConverter.ToUInt32(_data, off);

        private struct DirEntry
        {
            public string Name;
            public byte Type;
            public uint Start;
            public long Size;
        }

        /// <summary>
        /// Compares the first eight bytes with the fixed CFB signature, and arrays shorter than 8
        /// bytes return false.
        /// </summary>
        public static bool IsCompoundFile(byte[] d) =>
            d.Length >= 8 && d[0] == 0xD0 && d[1] == 0xCF && d[2] == 0x11 && d[3] == 0xE0
            && d[4] == 0xA1 && d[5] == 0xB1 && d[6] == 0x1A && d[7] == 0xE1;
    }
}
