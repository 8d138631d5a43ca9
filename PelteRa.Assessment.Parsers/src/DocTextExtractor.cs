using System.Text;

using PelteRa.Assessment.Parsers.Schematic.Ole;

namespace PelteRa.Assessment.Parsers;

/// <summary>
/// Main-document text of a legacy Word 97-2003 <c>.doc</c>. The file is an OLE2 compound file: the
/// <c>WordDocument</c> stream starts with the FIB, whose fcClx/lcbClx name the piece table in the
/// <c>0Table</c> or <c>1Table</c> stream; each piece maps a run of character positions either to
/// 8-bit (cp1252) or to UTF-16 text in <c>WordDocument</c>.
/// </summary>
public static class DocTextExtractor
{
    private const ushort WORD_IDENT = 0xA5EC;
    private const int FIB_BASE_SIZE = 32;
    private const int CCP_TEXT_INDEX = 3;      // FibRgLw97.ccpText
    private const int FC_CLX_INDEX = 33;       // FibRgFcLcb97.fcClx / lcbClx pair

    public static string Extract(string path)
    {
        var cf = new CompoundFile(File.ReadAllBytes(path));
        byte[] word = cf.GetStream("WordDocument")
            ?? throw new InvalidDataException("Not a Word document: no WordDocument stream.");
        if (word.Length < FIB_BASE_SIZE || BitConverter.ToUInt16(word, 0) != WORD_IDENT)
            throw new InvalidDataException("Not a Word 97-2003 document.");

        ushort flags = BitConverter.ToUInt16(word, 0x0A);
        // fEncrypted (bit 8): the text is not readable without the password.
        if ((flags & 0x0100) != 0)
            throw new InvalidDataException("The Word document is encrypted.");
        // fWhichTblStm (bit 9) picks which table stream holds the piece table.
        byte[] table = cf.GetStream((flags & 0x0200) != 0 ? "1Table" : "0Table")
            ?? throw new InvalidDataException("Word document has no table stream.");

        // FibBase, then csw + FibRgW, cslw + FibRgLw, cbRgFcLcb + FibRgFcLcb.
        int pos = FIB_BASE_SIZE;
        int csw = BitConverter.ToUInt16(word, pos);
        pos += 2 + csw * 2;
        int cslw = BitConverter.ToUInt16(word, pos);
        int rgLw = pos + 2;
        int ccpText = BitConverter.ToInt32(word, rgLw + CCP_TEXT_INDEX * 4);
        pos = rgLw + cslw * 4;
        int rgFcLcb = pos + 2;
        uint fcClx = BitConverter.ToUInt32(word, rgFcLcb + FC_CLX_INDEX * 8);
        uint lcbClx = BitConverter.ToUInt32(word, rgFcLcb + FC_CLX_INDEX * 8 + 4);
        if (lcbClx == 0 || fcClx + lcbClx > table.Length)
            throw new InvalidDataException("Word document has no readable piece table.");

        var text = new StringBuilder();
        int clx = (int)fcClx;
        int clxEnd = (int)(fcClx + lcbClx);
        // Prc entries (clxt 0x01, property modifiers) come first and are skipped; the Pcdt
        // (clxt 0x02) holds the piece table.
        while (clx < clxEnd && table[clx] == 0x01)
            clx += 3 + BitConverter.ToInt16(table, clx + 1);
        if (clx >= clxEnd || table[clx] != 0x02)
            throw new InvalidDataException("Word document piece table is malformed.");
        int lcb = BitConverter.ToInt32(table, clx + 1);
        int plc = clx + 5;
        // PlcPcd: n+1 character positions, then n 8-byte piece descriptors.
        int pieces = (lcb - 4) / 12;
        Encoding cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        for (int i = 0; i < pieces && text.Length < ccpText; i++)
        {
            int cpStart = BitConverter.ToInt32(table, plc + i * 4);
            int cpEnd = BitConverter.ToInt32(table, plc + (i + 1) * 4);
            int pcd = plc + (pieces + 1) * 4 + i * 8;
            uint fc = BitConverter.ToUInt32(table, pcd + 2);
            // Only the main document is wanted; footnotes, headers and the rest follow it.
            int count = Math.Min(cpEnd - cpStart, ccpText - text.Length);
            if (count <= 0)
                continue;
            if ((fc & 0x40000000) != 0)
            {
                // fCompressed: one cp1252 byte per character at fc / 2.
                int offset = (int)((fc & 0x3FFFFFFF) / 2);
                text.Append(cp1252.GetString(word, offset, Math.Min(count, word.Length - offset)));
            }
            else
            {
                int offset = (int)(fc & 0x3FFFFFFF);
                text.Append(Encoding.Unicode.GetString(word, offset, Math.Min(count * 2, word.Length - offset)));
            }
        }
        return Clean(text.ToString());
    }

    /// <summary>
    /// Paragraph, cell and row marks, line and page breaks become newlines; a field keeps its shown
    /// result and drops its instruction (0x13 begin, 0x14 separator, 0x15 end); other control
    /// characters are dropped.
    /// </summary>
    private static string Clean(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        // One entry per open field: true while inside its instruction part.
        var fields = new Stack<bool>();
        foreach (char c in raw)
        {
            switch (c)
            {
                case '\u0013': fields.Push(true); continue;
                case '\u0014': if (fields.Count > 0) { fields.Pop(); fields.Push(false); } continue;
                case '\u0015': if (fields.Count > 0) fields.Pop(); continue;
            }
            if (fields.Count > 0 && fields.Peek())
                continue;
            if (c is '\r' or '\u0007' or '\u000B' or '\u000C')
                sb.Append('\n');
            else if (c == '\t' || c >= ' ')
                sb.Append(c);
        }
        return sb.ToString().TrimEnd('\n');
    }
}
