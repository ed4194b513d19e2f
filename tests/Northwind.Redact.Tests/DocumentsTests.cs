using System.IO.Compression;
using System.Text;

namespace Northwind.Redact.Tests;

public class DocumentsTests
{
    // A zip holding one XML file, as a .docx or .odt is.
    private static byte[] Zip(string entry, string xml)
    {
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open(), Encoding.UTF8))
            writer.Write(xml);
        return bytes.ToArray();
    }

    [Fact]
    public void TextOfDocxAndOdtAndRefusalOfRtf()
    {
        var docx = Zip("word/document.xml",
            """<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>""" +
            """<w:p><w:pPr><w:tabs><w:tab w:val="left" w:pos="720"/></w:tabs></w:pPr><w:r><w:t>one</w:t><w:tab/><w:t>two</w:t></w:r></w:p>""" +
            """<w:p><w:r><w:t xml:space="preserve">three </w:t><w:t>four</w:t></w:r></w:p></w:body></w:document>""");
        Assert.Equal("one\ttwo\nthree four\n", Documents.Text(docx, "docx"));

        var odt = Zip("content.xml",
            """<office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" """ +
            """xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"><office:body><office:text>""" +
            """<text:p>one<text:tab/>two</text:p><text:p>three<text:s text:c="2"/>four</text:p>""" +
            """<text:p><text:span>five</text:span> <text:span>six</text:span></text:p>""" +
            """</office:text></office:body></office:document-content>""");
        Assert.Equal("one\ttwo\nthree  four\nfive six\n", Documents.Text(odt, "odt"));

        var refusal = Assert.Throws<Failure>(() => Documents.Text(Encoding.ASCII.GetBytes(@"{\rtf1 x}"), "rtf"));
        Assert.Equal("a .rtf file cannot be read on Windows; save it as .docx or PDF", refusal.Message);
    }
}
