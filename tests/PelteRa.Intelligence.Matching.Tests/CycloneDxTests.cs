/*
 * Tests CycloneDX handling in both JSON and XML. CycloneDxCodec detects a CycloneDX body and
 * splits it into an envelope and flat component entries. ReassembleBytes writes edited entries
 * back into that envelope. CycloneDxParser.ParseSbom reads the components, nested ones included,
 * as ComponentRef values. The same bill of materials is given in both encodings, so each theory
 * runs identical checks on each.
 */
using System.Text;
using PelteRa.Intelligence.Matching;

namespace PelteRa.Intelligence.Matching.Tests;

public class CycloneDxTests
{
    /// <summary>
    /// One top-level component with a supplier, a license and a hash, which nests one inner
    /// component. The XML below carries the same data.
    /// </summary>
    private const string Json = """
        { "bomFormat": "CycloneDX", "specVersion": "1.5", "version": 1,
          "components": [
            { "type": "library", "bom-ref": "lib-a", "name": "zlib", "version": "1.2.11", "purl": "pkg:generic/zlib@1.2.11",
              "supplier": { "name": "Acme" }, "licenses": [ { "license": { "id": "Zlib" } } ],
              "hashes": [ { "alg": "SHA-256", "content": "ab12" } ],
              "components": [ { "type": "library", "name": "inner", "version": "2.0" } ] } ] }
        """;

    private const string Xml = """
        <?xml version="1.0" encoding="utf-8"?>
        <bom xmlns="http://cyclonedx.org/schema/bom/1.5" version="1">
          <components>
            <component type="library" bom-ref="lib-a">
              <supplier><name>Acme</name></supplier>
              <name>zlib</name><version>1.2.11</version><purl>pkg:generic/zlib@1.2.11</purl>
              <licenses><license><id>Zlib</id></license></licenses>
              <hashes><hash alg="SHA-256">ab12</hash></hashes>
              <components><component type="library"><name>inner</name><version>2.0</version></component></components>
            </component>
          </components>
        </bom>
        """;

    [Theory]
    [InlineData(Json)]
    [InlineData(Xml)]
    public void RoundTripKeepsComponentsVersionsPurlsAndSuppliers(string sbom)
    {
        byte[] body = Encoding.UTF8.GetBytes(sbom);
        Assert.True(CycloneDxCodec.IsCycloneDx(body));

        CycloneDxSplit split = CycloneDxCodec.Split(body);
        // Split yields only the top-level component, and the nested one is not a separate entry.
        CycloneDxEntry entry = Assert.Single(split.Components);
        Assert.Equal(("lib-a", "zlib", "1.2.11", "pkg:generic/zlib@1.2.11"), (entry.BomRef, entry.Name, entry.Version, entry.Purl));
        // The license is reported as its id, and the hashes are flattened as algorithm, colon,
        // content.
        Assert.Equal(("Zlib", "SHA-256:ab12"), (entry.License, entry.Hashes));

        // Only the version changes through the with-expression. The purl keeps the old version, as
        // the later assertion shows.
        byte[] written = CycloneDxCodec.ReassembleBytes(split.Envelope, new[] { entry with { Version = "1.2.13" } });
        Assert.Contains("\"Acme\"", Encoding.UTF8.GetString(written));   // supplier is no writable field, yet survives

        IReadOnlyList<ComponentRef> components = CycloneDxParser.ParseSbom(written);
        // Parsing the rewritten bytes yields the outer component with its new version, then the
        // inner one, so nesting survives reassembly.
        Assert.Equal(new[] { "zlib:1.2.13", "inner:2.0" }, components.Select(c => c.DisplayName + ":" + c.Version));
        Assert.Equal("pkg:generic/zlib@1.2.11", components[0].Purl);
    }

    [Fact]
    public void XmlThatIsNotCycloneDxIsRefused()
    {
        // One body has a foreign namespace, and the other has the right namespace but malformed
        // XML. Both must be rejected.
        byte[] body = Encoding.UTF8.GetBytes("<bom xmlns=\"http://example.org/other\"><x/></bom>");
        Assert.False(CycloneDxCodec.IsCycloneDx(body));
        Assert.False(CycloneDxXml.IsCycloneDx(Encoding.UTF8.GetBytes("<bom xmlns=\"http://cyclonedx.org/schema/bom/1.5\"><unclosed></bom>")));
    }

    [Theory]
    [InlineData(Json)]
    [InlineData(Xml)]
    public void AByteOrderMarkStillReadsAsCycloneDx(string sbom)
    {
        // The UTF-8 byte order mark is prefixed to the body. Detection and parsing must both see
        // past it.
        byte[] body = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(sbom)];

        Assert.True(CycloneDxCodec.IsCycloneDx(body));
        Assert.Equal(new[] { "zlib", "inner" }, CycloneDxParser.ParseSbom(body).Select(c => c.DisplayName));
    }
}
