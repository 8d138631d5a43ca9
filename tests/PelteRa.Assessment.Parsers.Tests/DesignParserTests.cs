/*
 * Checks the design-file parsers against small samples held in memory. Each sample is written to a
 * temporary file through TempDir.Write and read back through DesignParser.TryParseFile, or handed
 * straight to one netlist parser. The result is compared as a component count plus a flattened net
 * listing built by Nets. Further cases cover SPICE and OrCAD edge cases, Allegro properties, and
 * an Altium schematic packed into a compound file by CompoundFileWriter. The last cases cover
 * files that are no design at all and the path checks of ProjectFileSandbox.
 */
using System.Text;

namespace PelteRa.Assessment.Parsers.Tests;

public class DesignParserTests : TempDir
{
    /// <summary>
    /// Sample texts keyed by the file name they are written under, one per format and two for
    /// kicad_sch; the tests below look each one up by that same key.
    /// </summary>
    private static readonly Dictionary<string, string> Samples = new()
    {
        ["board.net"] = """
            (export (version D)
              (components
                (comp (ref R1) (value 10k) (fields (field (name MPN) RC0603)))
                (comp (ref C1) (value 100n)))
              (nets
                (net (code 1) (name VCC) (node (ref R1) (pin 1)) (node (ref C1) (pin 1) (pinfunction A)))
                (net (code 2) (name GND) (node (ref C1) (pin 2)))))
            """,
        ["orcad.net"] = """
            ( { OrCAD PCB II Netlist Format }
             ( 00000001 R0603 R1 10k ( 1 VCC ) ( 2 OUT ) )
             ( 00000002 SOIC 8 U1 LM358 ( 8 VCC ) )
            )
            """,
        ["protel.net"] = "PROTEL NETLIST 2.0\n[\nDESIGNATOR\nR1\nFOOTPRINT\n0603\n]\n(\nVCC\nR1-1\nU1-8 VDD power\n)\n",
        ["allegro.dat"] = "$PACKAGES\n!R0603!10k;, R1, R2;\n$NETS\n!VCC;, R1.1, R2.1;\n!OUT;, R1.2,\n   R2.2;\n"
            + "$A_PROPERTIES\n!ROOM PWR;, R1;\n!TOL 1%;, R2;\n$END\n",
        ["filter.cir"] = "RC filter\nV1 in 0 DC 5\nR1 in out 1k\n+ tc=0\nC1 out 0 100n ; load\n.end\n",
        ["sheet.kicad_sch"] = """
            (kicad_sch (version 20230121)
              (lib_symbols (symbol "Device:R" (symbol "R_1_1"
                (pin passive line (at 0 3.81 270) (number "1")) (pin passive line (at 0 -3.81 90) (number "2")))))
              (wire (pts (xy 100 96.19) (xy 110 96.19)))
              (wire (pts (xy 100 103.81) (xy 110 103.81)))
              (label "VIN" (at 105 96.19 0))
              (label "VOUT" (at 105 103.81 0))
              (symbol (lib_id "Device:R") (at 100 100 0) (unit 1) (property "Reference" "R1") (property "Value" "1k"))
              (symbol (lib_id "Device:R") (at 110 100 180) (unit 1) (property "Reference" "R2") (property "Value" "2k")))
            """,
        ["touch.kicad_sch"] = """
            (kicad_sch (version 20230121)
              (lib_symbols (symbol "Device:R" (symbol "R_1_1"
                (pin passive line (at 0 3.81 270) (number "1")) (pin passive line (at 0 -3.81 90) (number "2")))))
              (label "A" (at 100 96.19 0))
              (label "MID" (at 100 103.81 0))
              (label "B" (at 100 111.43 0))
              (symbol (lib_id "Device:R") (at 100 100 0) (unit 1) (property "Reference" "R1") (property "Value" "1k"))
              (symbol (lib_id "Device:R") (at 100 107.62 0) (unit 1) (property "Reference" "R2") (property "Value" "2k")))
            """,
        ["eagle.sch"] = """
            <?xml version="1.0"?><eagle><drawing><schematic>
            <libraries><library name="rcl"><devicesets><deviceset name="R"><devices><device name="0603" package="R0603"/></devices></deviceset></devicesets></library></libraries>
            <parts><part name="R1" library="rcl" deviceset="R" device="0603" value="1k"/><part name="GND1" library="supply1" deviceset="GND" device=""/></parts>
            <sheets><sheet><nets>
            <net name="VIN"><segment><pinref part="R1" gate="G$1" pin="1"/></segment></net>
            <net name="GND"><segment><pinref part="R1" gate="G$1" pin="2"/><pinref part="GND1" gate="1" pin="GND"/></segment></net>
            </nets></sheet></sheets></schematic></drawing></eagle>
            """,
    };

    /// <summary>
    /// Flattens the nets into one comparable string. Nets are sorted by name with ordinal
    /// comparison, so "0" comes before "in" and capitals before lower case. Each net reads "Name:
    /// Designator.Pin, ..." with nodes in the order the parser stored them, and the nets are joined
    /// by "; ". For the SPICE sample this gives "0: V1.2, C1.2; in: V1.1, R1.1; out: R1.2, C1.1".
    /// </summary>
    private static string Nets(ParsedDesign d) => string.Join("; ", d.Nets.OrderBy(n => n.Name, StringComparer.Ordinal)
        .Select(n => n.Name + ": " + string.Join(", ", n.Nodes.Select(nd => nd.Designator + "." + nd.Pin))));

    /// <summary>
    /// Each row names the sample, the format tag the parser must report, the component count and
    /// the expected Nets string. The SPICE sample counts V1, R1 and C1, and its "+ tc=0"
    /// continuation and "; load" comment add no nodes; the Eagle sample counts R1 only.
    /// </summary>
    [Theory]
    [InlineData("board.net", "kicad", 2, "GND: C1.2; VCC: R1.1, C1.1")]
    [InlineData("orcad.net", "orcadpcb2", 2, "OUT: R1.2; VCC: R1.1, U1.8")]
    [InlineData("protel.net", "protel2", 1, "VCC: R1.1, U1.8")]
    [InlineData("allegro.dat", "allegro", 2, "OUT: R1.2, R2.2; VCC: R1.1, R2.1")]
    [InlineData("filter.cir", "spice", 3, "0: V1.2, C1.2; in: V1.1, R1.1; out: R1.2, C1.1")]
    // R2 is turned 180 degrees, so its pin 2 lands on the VIN wire.
    [InlineData("sheet.kicad_sch", "kicad_sch", 2, "VIN: R1.1, R2.2; VOUT: R1.2, R2.1")]
    // With no wire at all, pins and labels meeting at one point still form a net.
    [InlineData("touch.kicad_sch", "kicad_sch", 2, "A: R1.1; B: R2.2; MID: R1.2, R2.1")]
    // The supply symbol is no component, but its pin stays on the net.
    [InlineData("eagle.sch", "eagle", 1, "GND: R1.2, GND1.GND; VIN: R1.1")]
    public void EachFormatGivesComponentsPinsAndNets(string file, string format, int components, string nets)
    {
        // The parser's reason becomes the assertion message, so a rejected sample shows why it
        // failed.
        Assert.True(DesignParser.TryParseFile(Write(file, Samples[file]), out var design, out var reason), reason);
        Assert.Equal(format, design!.SourceFormat);
        Assert.Equal(components, design.Components.Count);
        Assert.Equal(nets, Nets(design));
        // Every component must come out with at least one pin.
        Assert.All(design.Components, c => Assert.NotEmpty(c.Pins));
    }

    // A title written as a comment still counts as the title, so the first element is kept, and
    // a source's DC keyword is no part type: the value after it is.
    [Fact]
    public void SpiceCommentTitleKeepsTheFirstElementAndSourceValue()
    {
        // The parser is called directly on the text with a file name, so no file is written to
        // disk.
        ParsedDesign design = Netlist.SpiceNetlistParser.Parse("* Divider\nV1 in 0 DC 5\nR1 in 0 1k\n.end\n", "divider.cir");
        Assert.Equal(new[] { "V1", "R1" }, design.Components.Select(c => c.Designator));
        Assert.Equal(("voltage_source", "5"), (design.Components[0].PartType, design.Components[0].Value));
    }

    // A stray closing brace in an OrCAD netlist is skipped with a warning instead of hanging.
    [Fact]
    public void OrcadStrayBraceDoesNotHang()
    {
        // Running the parse on a worker task lets the test give up after three seconds instead of
        // blocking forever if the parser loops; a timed-out task keeps running in the background.
        var parse = Task.Run(() => Netlist.OrcadPcb2NetlistParser.Parse("( } ( 00000001 R0603 R1 10k ( 1 VCC ) ) )", "stray.net"));
        Assert.True(parse.Wait(TimeSpan.FromSeconds(3)));
        // Once the stray brace is skipped, parsing goes on to the group that follows, so R1 is
        // still read.
        Assert.Equal("R1", Assert.Single(parse.Result.Components).Designator);
    }

    [Fact]
    public void AllegroRoomPropertyIsTheSheetAndOthersAreProperties()
    {
        Assert.True(DesignParser.TryParseFile(Write("allegro.dat", Samples["allegro.dat"]), out var design, out _));
        // Components[0] is R1, whose ROOM property PWR becomes its sheet. Components[1] is R2,
        // whose TOL value 1% stays an ordinary property.
        Assert.Equal(("PWR", "1%"), (design!.Components[0].Sheet, design.Components[1].Properties["TOL"]));
    }

    [Fact]
    public void AltiumSchDocIsReadThroughTheOleContainer()
    {
        // A header, one part with library reference RES, its designator text R1, Comment and
        // Manufacturer Part Number parameters, two pins, a two-point line from X=110 to X=130 and
        // the text SIG placed at the line's end.
        string[] records =
        {
            "|HEADER=Protel for Windows - Schematic Capture Binary File Version 5.0",
            "|RECORD=1|LIBREFERENCE=RES|CURRENTPARTID=1",
            "|RECORD=34|OWNERINDEX=0|TEXT=R1",
            "|RECORD=41|OWNERINDEX=0|NAME=Comment|TEXT=10k",
            "|RECORD=41|OWNERINDEX=0|NAME=Manufacturer Part Number|TEXT=RC0603FR-0710KL",
            "|RECORD=2|OWNERINDEX=0|OWNERPARTID=1|LOCATION.X=100|LOCATION.Y=0|PINLENGTH=10|PINCONGLOMERATE=0|DESIGNATOR=1|NAME=A",
            "|RECORD=2|OWNERINDEX=0|OWNERPARTID=2|LOCATION.X=0|LOCATION.Y=0|PINLENGTH=10|DESIGNATOR=9",
            "|RECORD=27|LOCATIONCOUNT=2|X1=110|Y1=0|X2=130|Y2=0",
            "|RECORD=25|LOCATION.X=130|LOCATION.Y=0|TEXT=SIG",
        };
        var stream = new MemoryStream();
        foreach (string r in records)
        {
            // Each record is written as its byte length followed by its Latin-1 bytes and a
            // closing NUL. The length is the four bytes of an int from BitConverter.
            byte[] body = Encoding.Latin1.GetBytes(r + "\0");
            stream.Write(BitConverter.GetBytes(body.Length));
            stream.Write(body);
        }
        // The record stream is stored in a compound (OLE) file under the stream name FileHeader.
        string path = Write("top.SchDoc", CompoundFileWriter.Build(("FileHeader", stream.ToArray())));

        Assert.True(DesignParser.TryParseFile(path, out var design, out var reason), reason);
        ParsedComponent r1 = Assert.Single(design!.Components);
        // Value comes from the Comment parameter and Mpn from the Manufacturer Part Number
        // parameter.
        Assert.Equal(("R1", "10k", "RC0603FR-0710KL"), (r1.Designator, r1.Value, r1.Mpn));
        // The pin of part 2 is not the placed part's, so only pin 1 joins.
        Assert.Equal("SIG: R1.1", Nets(design));
        // The pin with OWNERPARTID 2 does not match CURRENTPARTID 1, so R1's pin list holds just
        // pin 1, named A.
        Assert.Equal("A", Assert.Single(r1.Pins).Name);
        // The BOM summary writes the component as a table row of designator, value and library
        // reference.
        Assert.Contains("| R1 | 10k | RES |", design.ToBomSummary());
    }

    /// <summary>
    /// Files that are no design at all, such as plain text or a .dat without Allegro sections,
    /// return false with no reason. Files recognised but unreadable, such as an old EESchema file,
    /// a truncated kicad_sch or a SchDoc that is not an OLE container, return false with a reason.
    /// </summary>
    [Theory]
    [InlineData("readme.txt", "hello", false)]
    [InlineData("data.dat", "1 2 3", false)]
    [InlineData("legacy.sch", "EESchema Schematic File Version 4", true)]
    [InlineData("broken.kicad_sch", "(kicad_sch (symbol", true)]
    [InlineData("plain.SchDoc", "not an OLE file", true)]
    public void OtherFilesAreNoDesignAndBrokenOnesGiveAReason(string file, string text, bool hasReason)
    {
        Assert.False(DesignParser.TryParseFile(Write(file, text), out var design, out var reason));
        Assert.Null(design);
        Assert.Equal(hasReason, reason != null);
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("sub/../../outside.txt")]
    [InlineData("/etc/passwd")]
    public void ProjectFileSandboxRefusesPathsOutsideTheRoot(string rel)
    {
        // The project folder is made inside Root, so even the escaping relative paths stay within
        // the temporary folder.
        string project = Directory.CreateDirectory(Path.Combine(Root, "proj")).FullName;
        // Resolve throws for escaping or absolute paths, while TryResolve reports false for the
        // same input.
        Assert.Throws<ArgumentException>(() => ProjectFileSandbox.Resolve(project, rel));
        Assert.False(ProjectFileSandbox.TryResolve(project, rel, out _));
        // A sibling folder sharing the root's name as a prefix is outside too.
        Assert.False(ProjectFileSandbox.IsInside(project, project + "2/a.txt"));
        // A path that leaves a subfolder but ends inside the root is accepted and returned in its
        // normalised form.
        Assert.Equal(Path.Combine(project, "a.txt"), ProjectFileSandbox.Resolve(project, "sub/../a.txt"));
    }
}
