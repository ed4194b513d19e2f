using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Northwind.Redact;

// The text of a document, read from its own markup: a DOCX or ODT is a zip
// archive whose one file holding the words is XML, and reading that file
// preserves reading order and tables.
// (doc and rtf are refused here.)
static class Documents
{
    /// <summary>
    /// entry.Length is only what the archive declares. MaxCharactersInDocument bounds the
    /// characters the parser actually reads, in case the declared size is low.
    /// </summary>
    const long MaxXmlBytes = 256L * 1024 * 1024;     // decompression bound
    /// <summary>
    /// Counted in UTF-16 chars of the output and checked before every append.
    /// </summary>
    const int MaxChars = 8 * 1024 * 1024;            // output bound

    /// <summary>
    /// The format is matched exactly, lowercase and without a dot; anything else falls to the last
    /// arm.
    /// </summary>
    internal static string Text(byte[] bytes, string format)
        => format switch
        {
            "docx" => Read(bytes, "word/document.xml", Docx),
            "odt" => Read(bytes, "content.xml", Odt),
            "doc" or "rtf" => throw new Failure("a ." + format + " file cannot be read on Windows; " +
                "save it as .docx or PDF"),
            _ => throw new Failure("the format is not docx or odt"),
        };

    // The text file of a bounded zip, with XML that cannot expand: no DTD, no
    // external entities, no huge-document guard left at its default.
    static string Read(byte[] bytes, string entryName,
                       Action<XmlReader, StringBuilder> read)
    {
        // Only the listed exception types become the generic damaged-file Failure. A Failure from
        // inside keeps its own message, and other exceptions propagate.
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            var entry = archive.GetEntry(entryName)
                ?? throw new Failure("the file has no " + entryName +
                    "; it is not this kind of document");
            if (entry.Length > MaxXmlBytes) throw new Failure("the document is too large");

            using var xml = entry.Open();
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                MaxCharactersInDocument = MaxXmlBytes,
            };
            using var reader = XmlReader.Create(xml, settings);
            var text = new StringBuilder();
            read(reader, text);
            return text.ToString();
        }
        catch (Failure) { throw; }
        catch (Exception ex) when (ex is InvalidDataException or XmlException or IOException
                                    or NotSupportedException)
        {
            throw new Failure("the file is damaged or not this kind of document");
        }
    }

    static void Add(StringBuilder text, string s)
    {
        // Checked before appending, so the text never exceeds MaxChars.
        if (text.Length + s.Length > MaxChars) throw new Failure("the document has too much text");
        text.Append(s);
    }

    // WordprocessingML: w:t is the text, w:tab and w:br are what they say,
    // w:p is a paragraph.
    static void Docx(XmlReader xml, StringBuilder text)
    {
        var inText = false;
        // Read is called at the bottom of the loop rather than in its condition, so the node Skip
        // leaves is not passed over.
        if (!xml.Read()) return;
        while (!xml.EOF)
        {
            // mc:Fallback duplicates the Choice markup for software that cannot
            // read it; taking the Choice and the Fallback would say everything
            // twice. Skip leaves the reader on the next node already.
            if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "Fallback")
            {
                // Any element named Fallback is skipped, whatever its namespace.
                xml.Skip();
                continue;
            }

            switch (xml.NodeType)
            {
                case XmlNodeType.Element when IsWord(xml):
                    switch (xml.LocalName)
                    {
                        // An empty w:t has no end tag, so it must not set inText.
                        case "t": inText = !xml.IsEmptyElement; break;
                        // w:tabs holds tab-stop definitions, also named w:tab, that are no
                        // text; Skip leaves the reader on the next node already.
                        case "tabs": xml.Skip(); continue;
                        case "tab": Add(text, "\t"); break;
                        case "br" or "cr": Add(text, "\n"); break;
                        case "noBreakHyphen": Add(text, "-"); break;
                        // An empty w:p has no end tag either, so its newline is added here.
                        case "p" when xml.IsEmptyElement: Add(text, "\n"); break;
                    }
                    break;

                case XmlNodeType.EndElement when IsWord(xml):
                    switch (xml.LocalName)
                    {
                        case "t": inText = false; break;
                        case "p": Add(text, "\n"); break;
                    }
                    break;

                // Whitespace is significant: w:t values that begin with a space
                // are the only record that the space was a space.
                case XmlNodeType.Text or XmlNodeType.CDATA
                    or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                    when inText:
                    Add(text, xml.Value);
                    break;
            }

            if (!xml.Read()) break;
        }
    }

    /// <summary>
    /// A suffix match, so either namespace form named here counts as WordprocessingML.
    /// </summary>
    static bool IsWord(XmlReader xml)
        => xml.NamespaceURI.EndsWith("/wordprocessingml/2006/main", StringComparison.Ordinal)
        || xml.NamespaceURI.EndsWith("/wordprocessingml/main", StringComparison.Ordinal);

    // OpenDocument: text lives in body only (office:text). Inside a paragraph,
    // <text:tab/>, <text:line-break/> and <text:s text:c="n"/> (a run of n
    // spaces, which XML otherwise collapses to one) are what a reader sees;
    // other elements are formatting, and carry no text of their own.
    static void Odt(XmlReader xml, StringBuilder text)
    {
        // inBody is the depth of the body element, or 0 outside it. depth counts only elements
        // that will have an end tag.
        var inBody = 0;
        var depth = 0;
        var inPara = 0;   // paragraphs and headings open around the reader
        while (xml.Read())
        {
            switch (xml.NodeType)
            {
                case XmlNodeType.Element:
                    if (!xml.IsEmptyElement) depth++;
                    if (xml.LocalName == "body" && inBody == 0 && !xml.IsEmptyElement)
                        inBody = depth;
                    else if (inBody != 0)
                        switch (xml.LocalName)
                        {
                            case "tab": Add(text, "\t"); break;
                            case "line-break": Add(text, "\n"); break;
                            case "s":
                                // A missing or unparsable text:c means one space. The clamp turns
                                // 0 or less into 1 and caps a run at 1000, bounding the string
                                // allocated.
                                var count = int.TryParse(xml.GetAttribute("c", xml.NamespaceURI), out var n) ? n : 1;
                                Add(text, new string(' ', Math.Clamp(count, 1, 1000)));
                                break;
                            case "p" or "h" when xml.IsEmptyElement: Add(text, "\n"); break;
                            case "p" or "h": inPara++; break;
                            // Tracked changes and annotations are not the
                            // document's text: skip the whole subtree.
                            case "tracked-changes" or "annotation" when !xml.IsEmptyElement:
                                // depth already counts this element, so start is the depth outside
                                // it; at depth 5, start is 4. The subtree's end tag is consumed
                                // here and never reaches the EndElement case.
                                for (var start = depth - 1; depth > start && xml.Read();)
                                {
                                    if (xml.NodeType == XmlNodeType.Element && !xml.IsEmptyElement) depth++;
                                    else if (xml.NodeType == XmlNodeType.EndElement) depth--;
                                }
                                break;
                        }
                    break;

                case XmlNodeType.EndElement:
                    if (inBody != 0 && xml.LocalName is "p" or "h") { Add(text, "\n"); inPara--; }
                    // Compared before decrementing, since inBody holds the body's own depth.
                    if (depth == inBody) inBody = 0;
                    depth--;
                    break;

                // Plain Whitespace nodes outside a paragraph, such as indentation between
                // elements, are left out. Runs of spaces arrive as text:s instead.
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace
                    when inBody != 0:
                    Add(text, xml.Value);
                    break;

                // Inside a paragraph, whitespace between elements (a space between two spans)
                // is one space.
                case XmlNodeType.Whitespace when inPara > 0:
                    Add(text, " ");
                    break;
            }
        }
    }
}
