/*
 * Tests the helper by writing real files to a temporary path and reading them back, both as raw
 * text and as a parsed document. They check the declaration and root element, that CloseXml closes
 * anything still open, the value formatting and escaping, and a checksum chain. In that chain each
 * row's CHK is a SHA-1 of its values' text, each table's CHK hashes its rows' checksums, and the
 * section's CHK hashes its tables' checksums.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

namespace Provider.Util.Tests
{
    public class XmlHelperTests
    {
        //writes a file through the helper, returns its text and document
        private static (string text, XmlDocument doc) Write(Action<XmlHelper> fill)
        {
            // GetTempFileName creates the file; the finally deletes it even if writing or parsing
            // throws.
            string path = Path.GetTempFileName();
            try
            {
                XmlHelper xml = new XmlHelper();
                xml.CreateXml(path);
                fill(xml);
                xml.CloseXml();

                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                // Raw text is returned too, because escapes and exact line breaks are no longer
                // visible after parsing.
                return (File.ReadAllText(path), doc);
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static string Sha1(string value)
        {
            // Hashes the UTF-16 bytes and yields uppercase hex, the same form the CHK elements are
            // compared in.
            return Convert.ToHexString(SHA1.HashData(Encoding.Unicode.GetBytes(value)));
        }

        [Fact]
        public void CreateXmlWritesDeclarationAndCloseXmlClosesOpenElements()
        {
            var (text, doc) = Write(xml =>
            {
                xml.CreateSection("S");
                xml.CreateTable("T");
                xml.CreateRow("R");
                xml.InsertDEC("D", 1);
            });

            // The declaration, a blank line, the root and the section must each end with \r\n.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\r\n\r\n<GATHERED_DATA>\r\n<SECTION ID=\"S\">\r\n", text);
            // The fill never closes the row, table or section, so the load and this path both rely
            // on CloseXml closing them.
            Assert.Equal("1", doc.SelectSingleNode("/GATHERED_DATA/SECTION/TABLE/ROW[@ID='R']/DEC").InnerText);
        }

        [Fact]
        public void RowTableAndSectionCloseWithChecksumChain()
        {
            var (_, doc) = Write(xml =>
            {
                xml.CreateSection("SEC");
                xml.CreateTable("T1");
                xml.InsertCols(4);
                xml.CreateRow("R1");
                xml.InsertSTR("S", "\u0141\u00f3d\u017a");
                xml.InsertASC("A", "abc");
                xml.InsertDEC("D", 42);
                xml.InsertHEX("H", -1);
                xml.CloseRow();
                xml.CreateRow();
                xml.InsertSTR("S", "A");
                xml.CloseRow();
                xml.CloseTable();
                xml.CreateTable("T2");
                xml.CreateRow();
                xml.InsertDEC("D", 7);
                xml.CloseRow();
                xml.CloseTable();
                xml.CloseSection();
            });

            XmlNode sec = doc.SelectSingleNode("/GATHERED_DATA/SECTION[@ID='SEC']");
            XmlNodeList tables = sec.SelectNodes("TABLE");
            XmlNodeList rows = tables[0].SelectNodes("ROW");

            // Values are joined in insert order; the HEX value contributes its decimal text "-1",
            // not its hex rendering.
            string row1 = Sha1("\u0141\u00f3d\u017a" + "abc" + "42" + "-1");
            string row2 = Sha1("A");
            Assert.Equal(row1, rows[0]["CHK"].InnerText);
            // A row created without an id still gets an ID attribute, with an empty value.
            Assert.Equal("", rows[1].Attributes["ID"].Value);
            Assert.Equal("EF420ABFDDBDA7B9EE665D85EF62E4A437554003", rows[1]["CHK"].InnerText);

            // T2 has a single row, so its checksum is a hash of that row's hash of "7".
            string table1 = Sha1(row1 + row2);
            string table2 = Sha1(Sha1("7"));
            Assert.Equal("T1", tables[0].Attributes["ID"].Value);
            Assert.Equal("4", tables[0]["COLS"].InnerText);
            Assert.Equal("2", tables[0]["ROWS"].InnerText);
            Assert.Equal(table1, tables[0]["CHK"].InnerText);
            Assert.Equal("1", tables[1]["ROWS"].InnerText);
            Assert.Equal(table2, tables[1]["CHK"].InnerText);

            // The section repeats the scheme over its two table checksums.
            Assert.Equal(Sha1(table1 + table2), sec["CHK"].InnerText);
        }

        [Fact]
        public void ValuesAreFilteredEscapedAndFormatted()
        {
            var (text, doc) = Write(xml =>
            {
                xml.CreateSection("S");
                xml.CreateTable("T");
                xml.CreateRow();
                xml.InsertSTR("S", "a\tb<&>\r\nc");
                xml.InsertASC("A", null);
                xml.InsertDEC("D", -5);
                xml.InsertHEX("H", -2);
                xml.CloseRow();
            });

            XmlNode row = doc.SelectSingleNode("//ROW");
            // The tab is dropped, <&> are escaped, and \r\n stays in the raw text.
            Assert.Contains("<STR ID=\"S\">ab&lt;&amp;&gt;\r\nc</STR>", text);
            // A null ASC value gives an empty element.
            Assert.Equal("", row["ASC"].InnerXml);
            Assert.Equal("-5", row["DEC"].InnerText);
            // -2 is written as eight uppercase two's-complement hex digits.
            Assert.Equal("FFFFFFFE", row["HEX"].InnerText);
            //the checksum covers the text before the filter
            Assert.Equal(Sha1("a\tb<&>\r\nc" + "-5" + "-2"), row["CHK"].InnerText);
        }
    }
}
