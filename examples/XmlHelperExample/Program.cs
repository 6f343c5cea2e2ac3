/*
 * Writes one XML file at the path given as the first argument: a section holding a table of two
 * rows, each carrying four typed values. Every Create call is paired with a matching Close,
 * innermost first.
 */
using Provider.Util;

namespace Provider.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            XmlHelper xml = new XmlHelper();
            // With no argument, indexing args throws before any file is written.
            xml.CreateXml(args[0]);

            xml.CreateSection("SYSTEM");
            xml.CreateTable("DISKS");
            // Declares four columns, matching the four values each row inserts.
            xml.InsertCols(4);

            xml.CreateRow("C");
            xml.InsertSTR("NAME", "System <SSD>");
            xml.InsertASC("FS", "NTFS");
            xml.InsertDEC("SIZE", 512);
            xml.InsertHEX("FLAGS", 255);
            xml.CloseRow();

            //a row without an id
            xml.CreateRow();
            xml.InsertSTR("NAME", "Data");
            xml.InsertASC("FS", "exFAT");
            xml.InsertDEC("SIZE", 2048);
            xml.InsertHEX("FLAGS", -1);
            xml.CloseRow();

            xml.CloseTable();
            xml.CloseSection();
            xml.CloseXml();
        }
    }
}
