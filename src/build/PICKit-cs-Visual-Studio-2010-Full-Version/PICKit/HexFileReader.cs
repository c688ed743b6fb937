/*
 * Reads an Intel HEX text file record by record and hands out its data one byte at a time, each
 * with its absolute address. Open must come first. After that, each public ReadByte call takes the
 * next byte from the buffered data of the current record. When that buffer is used up, it calls
 * the private ReadLine, which parses and checks the next line, refills the buffer and sets the
 * record's base address. Type 04 records supply the upper 16 address bits, which are ORed into
 * every later data record. A type 01 record marks the end, and Dispose closes the reader.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace PICProgrammer
{
    public class HexFileReader : System.IDisposable
    {
        /// <summary>
        /// Stays null until Open is called, which is why Dispose checks it before disposing.
        /// </summary>
        private TextReader _text_file;
        /// <summary>
        /// Holds the data bytes of the current record only; ReadLine clears it before parsing each
        /// new line.
        /// </summary>
        private List<int> _bytes;
        /// <summary>
        /// Index of the next byte in _bytes to hand out; when it equals _bytes.Count the record is
        /// used up and the next line is read.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Cleared by a type 01 record; any non-null line read after that throws.
        /// </summary>
        bool _expect_another_line;
        private int _line_number;
        private int _address;
        /// <summary>
        /// Upper 16 address bits from the latest type 04 record, with the low 16 bits always zero,
        /// so ORing it into a 16-bit record address cannot collide.
        /// </summary>
        private int _extended_address;

        public HexFileReader()
        {
            _bytes = new List<int>();
            _offset = 0;
            _expect_another_line = true;
        }

        /// <summary>
        /// Resets the address state and the end-of-file flag, so a reader reopened on another file
        /// starts from address 0.
        /// </summary>
        public void Open(string file)
        {
            _text_file = File.OpenText(file);
            _expect_another_line = true;
            _offset = 0;
            _address = 0;
            _extended_address = 0;
        }

        bool ReadLine()
        {
            string line = _text_file.ReadLine();
            // End of text returns false rather than throwing, and public ReadByte reports that as
            // no more data.
            if (line == null)
            {
                return false;
            }

            _line_number++;

            if (!_expect_another_line)
            {
                throw new Exception(_line_number + ": unexpected extra line");
            }

            if (line[0] != ':')
            {
                throw new Exception(_line_number + ": Line must begin with ':'");
            }

            // The 11 characters are the colon plus two each for size, checksum and type, and four
            // for the address.
            if (line.Length < 11)
            {
                throw new Exception(_line_number + ": Line too short must have CCAAAATTX..XSS, where CC is length of data XX, AAAA is address, TT = is type, SS is checksum of XX");
            }

            _bytes.Clear();
            _offset = 0;

            // Parsing starts at 1 to skip the colon; each ReadByte call consumes two hex
            // characters.
            int i = 1;

            int sum = 0;

            int size = ReadByte(ref i, line);
            sum += size;

            int hi = ReadByte(ref i, line);
            int lo = ReadByte(ref i, line);
            // The address field is big-endian, so "0100" gives hi 0x01, lo 0x00 and an address of
            // 0x0100.
            _address = (hi << 8) | lo;

            sum += hi;
            sum += lo;

            int type = ReadByte(ref i, line);
            sum += type;

            switch (type)
            {
                case 0x00:
                    break;
                case 0x01:
                    _expect_another_line = false;
                    break;
                case 0x04:
                    break;
                default:
                    throw new Exception(_line_number + ": CCAAAATTX..XSS, TT unknown type " + type.ToString("X2"));
            }

            // Stops when only the two checksum characters remain, so the data length is taken from
            // the line itself and checked against the size field afterwards.
            while (i < line.Length - 2) // each byte we read takes two chars TTX..X
            {
                int b = ReadByte(ref i, line);
                sum += b;

                _bytes.Add(b);
            }

            if (_bytes.Count != size)
            {
                throw new Exception(_line_number + ": CCAAAATTX..XSS, Expected " + size + " found " + _bytes.Count);
            }

            int check_sum = ReadByte(ref i, line);

            // The checksum is the two's complement of the low byte of the sum. For ":0100000001FE"
            // the sum is 1+0+0+0+1 = 2, and -2 & 0xff = 0xFE, which matches.
            int inverse_sum = (-sum & 0xff);
            if (inverse_sum != check_sum)
            {
                throw new Exception(_line_number + ": CCAAAATTX..XSS, Checksum expected 0x" + check_sum.ToString("X2") + " calculated 0x" + inverse_sum.ToString("X"));
            }

            if (type == 0x04)
            {
                if (_bytes.Count != 2 || _address != 0)
                {
                    throw new Exception(_line_number + ": CCAAAATTX..XSS, AAAA must be zero and CC must be 2 for extended address type record");
                }

                // The two data bytes become bits 31..16; for bytes 0x00, 0x01 this gives
                // 0x00010000, so a later data record at 0x0010 yields 0x00010010.
                _extended_address = (_bytes[0] << 24) | (_bytes[1] << 16);

                // Clearing the buffer keeps the address bytes of this record from being handed out
                // as program data.
                _bytes.Clear();
                _offset = 0;
            }

            _address |= _extended_address;

            return true;
        }

        /// <summary>
        /// Parses two hex characters at offset and advances it. Non-hex text makes int.Parse throw
        /// a FormatException, and too few characters make Substring throw.
        /// </summary>
        int ReadByte(ref int offset, string line)
        {
            int b = int.Parse(line.Substring(offset, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            offset += 2;

            return b;
        }

        int ReadWord(ref int offset, string line)
        {
            int b = int.Parse(line.Substring(offset, 4), System.Globalization.NumberStyles.AllowHexSpecifier);

            offset += 4;

            return b;
        }

        /// <summary>
        /// Sets address to the record base plus the position within the record. It returns false
        /// with both outputs zero once the file ends.
        /// </summary>
        public bool ReadByte(out int address, out int b)
        {
            b = 0;
            address = 0;

            // A loop rather than an if, because records such as type 04 and type 01 leave no data
            // bytes and the next line must be read.
            while (_offset == _bytes.Count)
            {
                // end of file
                if (!ReadLine())
                {
                    return false;
                }
            }

            address = _address + _offset;

            b = _bytes[_offset];

            ++_offset;

            return true;
        }

        public void Dispose()
        {
            if (_text_file != null)
            {
                _text_file.Dispose();
            }
        }
    }
}
