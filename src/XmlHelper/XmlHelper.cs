/*
 * Writes a UTF-8 XML file that nests SECTION, TABLE and ROW elements under GATHERED_DATA, with
 * typed value elements inside each row. Each insert writes a value and adds its text to the row
 * buffer. Closing a row writes a SHA-1 CHK of that buffer and adds the hex to the table buffer,
 * and tables do the same into the section buffer, so each checksum covers the ones below it. Calls
 * must nest: CreateXml, CreateSection, CreateTable, CreateRow, inserts, then the matching Close
 * calls in reverse order.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;

namespace Provider.Util
{
    public class XmlHelper
    {
        /// <summary>
        /// A single static SHA-1 instance serves every XmlHelper and every checksum level.
        /// </summary>
        private static SHA1 sha1 = SHA1.Create();

        private XmlWriter writer;

        //string builders
        private StringBuilder secbytes;
        /// <summary>
        /// Holds the hex checksums of the current table's rows, joined in order; CreateTable resets
        /// it.
        /// </summary>
        private StringBuilder tabbytes;
        /// <summary>
        /// Holds the text of each value inserted into the current row, in call order, for CloseRow
        /// to hash.
        /// </summary>
        private StringBuilder rowbytes;

        //counters
        private uint row_count = 0;

        private void WriteNewLine()
        {
            writer.WriteRaw("\r\n");
        }

        public void CreateXml(string path)
        {
            writer = new XmlTextWriter(path, Encoding.UTF8);

            writer.WriteStartDocument(true); //the argment specifies whether the xml should be read as standalone type of xml
            WriteNewLine();

            //a style option - to make the 'generated' xml look readable
            WriteNewLine();

            writer.WriteStartElement("GATHERED_DATA");
            WriteNewLine();
        }

        public void CreateSection(string name)
        {
            writer.WriteStartElement("SECTION");
            writer.WriteAttributeString("ID", name);
            WriteNewLine();

            secbytes = new StringBuilder();
        }

        public void CreateTable(string name)
        {
            writer.WriteStartElement("TABLE");
            writer.WriteAttributeString("ID", name);
            WriteNewLine();

            tabbytes = new StringBuilder();
            // Resetting here makes ROWS count only the rows of this table.
            row_count = 0;
        }

        public void InsertCols(int value)
        {
            writer.WriteElementString("COLS", value.ToString());
            WriteNewLine();
        }

        public void CreateRow()
        {
            CreateRow("");
        }
        public void CreateRow(string id)
        {
            writer.WriteStartElement("ROW");
            writer.WriteAttributeString("ID", id);
            WriteNewLine();

            rowbytes = new StringBuilder();
        }

        public void InsertSTR(string name, string value)
        {
            writer.WriteStartElement("STR");
            writer.WriteAttributeString("ID", name);
            writer.WriteString(FilterBadChars(value));
            writer.WriteEndElement();
            WriteNewLine();

            // The buffer gets the unfiltered value, so the checksum covers text that may differ
            // from what was written.
            rowbytes.Append(value);
        }

        public void InsertASC(string name, string value)
        {
            writer.WriteStartElement("ASC");
            writer.WriteAttributeString("ID", name);
            writer.WriteString(FilterBadChars(value));
            writer.WriteEndElement();
            WriteNewLine();

            rowbytes.Append(value);
        }

        public void InsertDEC(string name, int value)
        {
            writer.WriteStartElement("DEC");
            writer.WriteAttributeString("ID", name);
            writer.WriteRaw(value.ToString());
            writer.WriteEndElement();
            WriteNewLine();

            rowbytes.Append(value);
        }

        public void InsertHEX(string name, int value)
        {
            writer.WriteStartElement("HEX");
            writer.WriteAttributeString("ID", name);
            writer.WriteRaw(value.ToString("X"));
            writer.WriteEndElement();
            WriteNewLine();

            // Buffers the decimal text, not the hex: 255 is written as FF but hashed as "255".
            rowbytes.Append(value);
        }

        public void CloseRow()
        {
            // The CHK element goes inside ROW, after the values and before the end tag.
            String CHK = InsertChksum(rowbytes.ToString());

            WriteNewLine();
            writer.WriteEndElement();
            WriteNewLine();

            tabbytes.Append(CHK);

            row_count++;
        }

        public void CloseTable()
        {
            // ROWS is written before the table's CHK element.
            writer.WriteElementString("ROWS", row_count.ToString());
            WriteNewLine();

            String CHK = InsertChksum(tabbytes.ToString());

            WriteNewLine();
            writer.WriteEndElement();
            WriteNewLine();

            secbytes.Append(CHK);
        }

        public void CloseSection()
        {
            // The section checksum is written inside SECTION but feeds no outer level.
            InsertChksum(secbytes.ToString());

            WriteNewLine();
            writer.WriteEndElement();
            WriteNewLine();
        }

        public void CloseXml()
        {

            writer.WriteEndDocument(); //closes all the elements that have been left open
            writer.Close();
        }

        private static byte[] GetBytes(string input)
        {
            // Stores each char as two bytes, low byte first (UTF-16 little-endian order): "A"
            // (0x41) becomes 41 00.
            byte[] output = new byte[input.Length * 2];
            int counter = 0;

            for (int i = 0; i < input.Length; i++)
            {
                output[counter++] = (byte)(input[i] & 0xFF);
                output[counter++] = (byte)(input[i] >> 8);
            }

            return output;
        }

        private String InsertChksum(string value)
        {
            // SHA-1 yields 20 bytes, which the loop turns into 40 uppercase hex digits.
            byte[] hash = sha1.ComputeHash(GetBytes(value));

            //StringBuilder's are faster than <string> operations
            StringBuilder sb = new StringBuilder(32);

            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("X2"));

            String output = sb.ToString();

            writer.WriteElementString("CHK", output);

            return output;
        }

        private static String FilterBadChars(string value)
        {
            // A null value is written as empty text.
            if (value == null)
                return "";

            if (value.Length == 0)
                return value;

            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Keeps chars from 0x20 up, plus CR and LF, so tab and other control chars are
                // dropped: "a\tb" becomes "ab".
                if (c >= 0x20 || c == '\r' || c == '\n')
                    sb.Append(c);
            }

            return sb.ToString();
        }
    }
}
