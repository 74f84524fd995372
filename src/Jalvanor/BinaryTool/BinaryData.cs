/*
 * Holds a memory image as a list of address-sorted byte segments, filled from Motorola S-record
 * text or raw binary files and read back as byte ranges, zero-terminated strings, TI-TXT text or a
 * summary. Add picks the format by trying to parse the first line as an S-record. S-record lines
 * then go through s37_Record.unpack_srec one at a time, and each data record is passed to
 * AddSegment; a raw file goes to AddSegment whole, at a given offset. AddSegment rejects overlaps,
 * merges data that touches an existing segment's start or end, and re-sorts the list. Because of
 * that sorting, lookups, equality and output all walk the segments in address order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Jalvanor.BinaryTool
{
    class BinaryData
    {
        /// <summary>
        /// One contiguous block of memory: data holds the bytes stored from address upward, so the
        /// block covers address up to address + data.Length, exclusive.
        /// </summary>
        public class cSegment
        {
            public UInt32 address;
            public byte[] data;

            /// <summary>
            /// Two segments are equal when they start at the same address and hold byte-for-byte
            /// identical data of the same length; obj is taken as a cSegment without a type check.
            /// </summary>
            public override bool Equals(object obj)
            {
                cSegment temp = obj as cSegment;

                if (address != temp.address)
                    return false;

                if (data.Length != temp.data.Length)
                    return false;

                for (int i = 0, j = data.Length; i < j; i++)
                {
                    if (data[i] != temp.data[i])
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Delegates to Equals on x, so x must not be null.
            /// </summary>
            public static bool operator ==(cSegment x, cSegment y)
            {
                return x.Equals(y);
            }

            public string info()
            {
                // Prints the start and exclusive end address, e.g. address 0x1000 with 0x20 bytes
                // gives '    0x00001000 - 0x00001020  ( 32 bytes )'.
                return "    0x" + address.ToString("X8") + " - 0x" + (address+data.Length).ToString("X8") + "  ( " + data.Length.ToString() + " bytes )";
            }

            public static bool operator !=(cSegment x, cSegment y)
            {
                return !(x == y);
            }

            /// <summary>
            /// Every segment hashes to 0, which stays consistent with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return 0;
            }

            /// <summary>
            /// Splits the segment into consecutive pieces of size bytes starting at address; the
            /// count is the length divided by size, rounded up, and the last piece is still size
            /// bytes long with its unfilled tail left at zero. Example: 40 bytes at 0x100 with size
            /// 16 give pieces at 0x100, 0x110 and 0x120, the last holding 8 real bytes and 8 zeros.
            /// Both size and address must be multiples of alignment, or it throws.
            /// </summary>
            public cSegment[] chunks(UInt32 size = 32, UInt32 alignment = 1)
            {
                if (size % alignment != 0)
                    throw new System.Exception("Size "+size.ToString()+"is not a multiple of alignment "+alignment.ToString());
                if (address % alignment != 0)
                    throw new System.Exception("Address " + address.ToString() +"is not a multiple of alignment " + alignment.ToString());

                // calculat number of chunks
                UInt32 numberChunks = (UInt32)(data.Length / size);
                // Round up so a partial tail still gets its own chunk.
                if (data.Length % size != 0)
                    numberChunks = numberChunks + 1;

                UInt32 offset = address % alignment;
                UInt32 first_chunk_size = 0;
                if (offset != 0)
                {
                    first_chunk_size = alignment - offset;
                }

                cSegment[] all_chunks = new cSegment[numberChunks];
                UInt32 copied_bytes = 0;

                // Treat first chunk special ...
                if (offset != 0)
                {
                    all_chunks[0] = new cSegment();
                    all_chunks[0].address = address;
                    all_chunks[0].data = new byte[first_chunk_size];
                    System.Array.Copy(data, 0, all_chunks[0].data, 0, first_chunk_size);
                    copied_bytes = first_chunk_size;
                }
                else
                {
                    all_chunks[0] = new cSegment();
                    all_chunks[0].address = address;
                    all_chunks[0].data = new byte[size];
                    // At most data.Length bytes are copied, so a segment shorter than size still
                    // yields one zero-padded chunk.
                    System.Array.Copy(data, 0, all_chunks[0].data, 0, Math.Min(size, (UInt32)data.Length));
                    // copied_bytes can exceed data.Length here only when numberChunks is 1, in
                    // which case the loop below does not run.
                    copied_bytes = size;
                }

                for (int i = 1; i < numberChunks; i++)
                {
                    all_chunks[i] = new cSegment();
                    // Each later chunk starts where the previous one ended, size bytes further on.
                    all_chunks[i].address = address + copied_bytes;
                    all_chunks[i].data = new byte[size];
                    // The final chunk copies only the bytes left, keeping the rest of its
                    // size-byte array at zero.
                    if (data.Length - copied_bytes >= size)
                        System.Array.Copy(data, copied_bytes, all_chunks[i].data, 0, size);
                    else
                        System.Array.Copy(data, copied_bytes, all_chunks[i].data, 0, data.Length-copied_bytes);
                    copied_bytes = copied_bytes + size;
                }

                return all_chunks;
            }
        }

        /// <summary>
        /// One parsed S-record line: type is the digit after 'S', width is the number of hex
        /// characters in its address field, and data holds the decoded payload bytes.
        /// </summary>
        public class s37_Record
        {
            public byte type;
            public byte width;
            public UInt32 address;
            public byte[] data;

            // calculating crc from srec encoded hexstring like "1B004586987984852513FF47B55777AABB..."
            public byte crc_srec(string hexstr)
            {
                byte retVal = 0;

                for (int i = 0; i < hexstr.Length; i = i + 2)
                {                    
                    retVal = (byte)(retVal + Convert.ToByte(hexstr.Substring(i, 2),16) );              
                }

                retVal = (byte)(retVal & 0xff);
                retVal = (byte)(retVal ^ 0xff);
                return retVal;

            }

            /// <summary>
            /// Parses one S-record line into the fields above and throws on a short line, a missing
            /// 'S', an unknown type or a checksum mismatch. Characters after the checksum, such as
            /// a trailing carriage return, are ignored because only fixed substrings are read.
            /// </summary>
            public void unpack_srec(string record)
            {
                // 1. first check
                if (record.Length < 6)
                {
                    throw new System.Exception("Record '" + record + "' too short");
                }
                else if (record[0] != 'S')
                {
                    throw new System.Exception("Record '" + record + "' not starting with an 'S'");
                }
                // 2. get total length of this record, describing the following byte-size
                byte length = System.Convert.ToByte(record.Substring(2,2),16);
                // 3. get type of record
                type = Convert.ToByte(record.Substring(1, 1));

                // 4. depending on the type, set the width (number of hextetts) of the address
                switch (type)
                {
                    // Types 0, 1, 5 and 9 carry a 16-bit address, 2, 6 and 8 a 24-bit one, and 3
                    // and 7 a 32-bit one; type 4 is rejected.
                    case 0:
                    case 1:
                    case 5:
                    case 9: width = 4;
                        break;
                    case 2:
                    case 6:
                    case 8: width = 6;
                        break;
                    case 3:
                    case 7: width = 8;
                        break;
                    default:
                        throw new System.Exception("Expected record type 0..3 or 5..9, but got '" + type.ToString() + "'");
                }

                // The hex layout is 'S', the type digit, two count characters, then the address;
                // e.g. an S1 record with count 0x13 has 4 address characters, data starting at
                // index 8, 32 data characters (16 bytes) and its checksum at index 40.
                int startData = 4 + width;
                // The count covers the address, data and checksum bytes, so the checksum is the
                // last pair it covers.
                int startCrc = 4 + 2 * length - 2;

                // 5 get raw address ( 16bit, 24bit or 32bit ? )
                address = System.Convert.ToUInt32(record.Substring(4, width),16);              
 
                // 6 get raw data
                string hexString = record.Substring(startData, 2 * length - width - 2);
                // Payload length in bytes is half the hex character count.
                data = new byte[hexString.Length/2];
                for (int i = 0; i < hexString.Length; i = i + 2)
                    data[i / 2] = System.Convert.ToByte(hexString.Substring(i, 2), 16);

                // get crc ...
                byte rec_crc = System.Convert.ToByte(record.Substring(startCrc, 2),16);
                // calculate crc ...
                byte calc_crc = crc_srec(record.Substring(2, startCrc-2));
                // The checksum is computed over the count, address and data characters, excluding
                // 'S' and the type digit.
                if (rec_crc != calc_crc)
                {
                    throw new System.Exception("Expected crc '" + calc_crc.ToString("X2") + "' in record " + record + ", but got '" + rec_crc.ToString("X2")+ "'");
                }

                // More details can be found under:
                // https://en.wikipedia.org/wiki/SREC_(file_format)
            }
        }

        /// <summary>
        /// AddSegment keeps this list in ascending address order.
        /// </summary>
        public List<cSegment> lSegments;

        /// <summary>
        /// Text of the last S0 record read, decoded as UTF-8.
        /// </summary>
        public string header;

        /// <summary>
        /// Address from the last S7, S8 or S9 record; validExecutionStartAddress is set once such a
        /// record is read.
        /// </summary>
        public UInt32 executionStartAddress;
        bool validExecutionStartAddress;

        /// <summary>
        /// Starts with no segments, an empty header and no execution start address.
        /// </summary>
        public BinaryData()
        {
            lSegments = new List<cSegment>();
            header = string.Empty;
            executionStartAddress = 0;
            validExecutionStartAddress = false;
        }

        // create empty BinaryData and add file
        public BinaryData(string filename)
        {
            lSegments = new List<cSegment>();
            Add(filename);
        }

        // create empty BinaryData and add file
        public BinaryData(System.IO.MemoryStream filestream)
        {
            lSegments = new List<cSegment>();
            Add(filestream);
        }

        // create empty BinaryData and add file
        public BinaryData(string filename,UInt32 offset)
        {
            // Loads the whole file as raw bytes at offset, without testing it for S-records.
            lSegments = new List<cSegment>();
            AddBinary(filename, offset);
        }

        /// <summary>
        /// Equal when both hold the same number of segments, span the same lowest and highest
        /// address, and each pair of segments at the same list position is equal; since both lists
        /// are address-sorted, this compares the images region by region.
        /// </summary>
        public override bool Equals(object obj)
        {
            BinaryData temp = obj as BinaryData;

            // First compare number of segments:
            if (numberOfSegments != temp.numberOfSegments)
                return false;
            // Second compare minimum Adress ...
            if (minimumAddress != temp.minimumAddress)
                return false;
            // Thrid maximum Adress ...
            if (maximumAddress != temp.maximumAddress)
                return false;

            for (int i = 0; i < numberOfSegments; i++)
            {
                if (lSegments[i] != temp.lSegments[i])
                    return false;
            }

            return true;
        }

       

        /// <summary>
        /// Delegates to Equals on x, so x must not be null.
        /// </summary>
        public static bool operator ==(BinaryData x, BinaryData y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(BinaryData x, BinaryData y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Decodes the stream's written bytes with the system default encoding, splits them at '\n'
        /// and drops empty lines; a '\r' before each '\n' stays on the line and is later ignored by
        /// unpack_srec.
        /// </summary>
        private string[] ReadAllLines(MemoryStream filestream)
        {
            char[] splitter = { '\n' };
            return Encoding.Default.GetString(filestream.ToArray()).Split(splitter, System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Chooses the format from the first non-empty line: if it parses as a complete S-record,
        /// every line is read as an S-record; otherwise the whole stream is taken as raw bytes at
        /// address 0.
        /// </summary>
        public void Add(MemoryStream filestream)
        {
            string[] lines = ReadAllLines(filestream);
            if (is_srec(lines[0]))
            {
                AddSrec(lines);
            }
            else
            {
                AddBinary(filestream);
            }
        }

        /// <summary>
        /// Makes the same choice as the stream overload, but the file is first read as text lines
        /// with blank ones kept, so a blank line inside an S-record file makes AddSrec throw as too
        /// short; an empty file has no first line, so indexing it throws.
        /// </summary>
        public void Add(string filename)
        {
            string[] lines = System.IO.File.ReadAllLines(filename);
            if (is_srec(lines[0]))
            {
                AddSrec(lines);
            } else
            {
                AddBinary(filename);                
            }
        }

        /// <summary>
        /// Any exception from parsing, including a bad checksum, counts as not an S-record.
        /// </summary>
        public bool is_srec(string firstLine)
        {
            bool retVal = true;
            

            try
            {
                s37_Record rec = new s37_Record();
                rec.unpack_srec(firstLine);
            }
            catch
            {
                retVal = false;
            }

            return retVal;
         
        }

        /// <summary>
        /// Parses each line in order and acts on its record type; the same s37_Record is reused,
        /// with its fields overwritten by every line. A malformed line stops the load with an
        /// exception, and segments already added stay in place.
        /// </summary>
        public void AddSrec(string[] lines)
        {
           // extract/parse srec lines
            s37_Record rec = new s37_Record();

            UInt32 dataLinesCounter = 0;// Counter for stating data lines, used for checking with the S5/S6 records

           foreach (string line in lines)
            {
                rec.unpack_srec(line);
                if (rec.type == 0)                      // Block Header Record
                {
                    header = Encoding.UTF8.GetString(rec.data, 0, rec.data.Length);
                }
                else if ((rec.type == 1) || (rec.type == 2) || (rec.type == 3))         // Data Record
                {
                    AddSegment(rec.address, rec.data);
                    dataLinesCounter = dataLinesCounter + 1;
                }
                else if ((rec.type == 5) || (rec.type == 6))        // Record count.
                {
                    // An S5 or S6 record stores the expected number of preceding data records in
                    // its address field; e.g. after 12 data lines the S5 address must be 12.
                    if (rec.address != dataLinesCounter)
                        throw new System.Exception("Invalid count of data lines detected");
                }
                else if ((rec.type == 7) || (rec.type == 8) || (rec.type == 9))
                {
                    executionStartAddress = rec.address;
                    validExecutionStartAddress = true;
                }
            }
        }

        /// <summary>
        /// Merges data that ends exactly where a segment starts, or starts exactly where one ends,
        /// into that segment. Otherwise it adds a new segment and keeps the list sorted by address.
        /// </summary>
        public void AddSegment(UInt32 addr,byte[] data)
        {

            // Overlap is tested first, so the merging below only ever joins ranges that touch,
            // never ones that intersect.
            if (isOverlap(addr, (UInt32)data.Length))
                throw new System.Exception("Overlapping memory areas");

            // Front means the new range ends where a segment starts; back means it starts where a
            // segment ends.
            int extendSegmentFront = indexExtendSegmentFront(addr, (UInt32)data.Length);
            int extendSegmentBack = indexExtendSegmentBack(addr, (UInt32)data.Length);

            // Append case: a segment at 0x1000 with 0x10 bytes plus 8 bytes at 0x1010 becomes one
            // segment of 0x18 bytes at 0x1000.
            if ((extendSegmentFront < 0) && (extendSegmentBack >= 0 ))            {
                int oldLength = lSegments[extendSegmentBack].data.Length;
                Array.Resize<byte>(ref lSegments[extendSegmentBack].data, lSegments[extendSegmentBack].data.Length + data.Length);
                System.Array.Copy(data, 0, lSegments[extendSegmentBack].data, oldLength, data.Length);
            }
            else if ((extendSegmentFront >= 0 ) && ( extendSegmentBack < 0))
            {
                // Prepend case: the old bytes are saved, the array is grown, the new bytes are
                // copied to the front with the old ones after them, and the start moves down to
                // addr.
                byte[]  sav = lSegments[extendSegmentFront].data;
                Array.Resize<byte>(ref lSegments[extendSegmentFront].data, lSegments[extendSegmentFront].data.Length + data.Length);
                System.Array.Copy(data, 0, lSegments[extendSegmentFront].data, 0, data.Length);
                System.Array.Copy(sav, 0, lSegments[extendSegmentFront].data, data.Length, sav.Length);
                lSegments[extendSegmentFront].address = addr;
            }
            else if ((extendSegmentFront >= 0) && (extendSegmentBack >=0))
            {
                // Data that would join two existing segments at once is rejected.
                throw new System.Exception("Not supported yet");
            }
            else
            {
                cSegment seg = new cSegment();
                seg.address = addr;
                // The caller's array is stored as is, not copied.
                seg.data = data;
                lSegments.Add(seg);
            }

            // Sorting after every insert or merge keeps lSegments in ascending address order for
            // Equals, chunking and TI-TXT output.
            lSegments.Sort(delegate(cSegment x, cSegment y) { return x.address.CompareTo(y.address); } );
            
 
        }

        /// <summary>
        /// Uses the bytes written to the stream, not its unused capacity.
        /// </summary>
        public void AddBinary(MemoryStream filestream, UInt32 offset = 0)
        {
            AddSegment(offset, filestream.ToArray());
        }

        public void AddBinary(string filename, UInt32 offset = 0)
        {
            // The raw file bytes go in as one range starting at offset.
            AddSegment(offset, System.IO.File.ReadAllBytes(filename));       
        }

        public int numberOfSegments
        {
            get
            {
                return lSegments.Count;
            }
        }

        /// <summary>
        /// One past the highest stored byte, or 0 with no segments; e.g. segments ending at 0x1010
        /// and 0x2040 give 0x2040.
        /// </summary>
        public UInt32 maximumAddress
        {
            get
            {
                UInt32 ret = 0;
                foreach (cSegment c in lSegments)
                {
                    if (c.address + c.data.Length > ret)
                        ret = (UInt32)(c.address + c.data.Length);
                }
                return ret;
            }
        }

        /// <summary>
        /// Index of the first segment holding the whole range from addr to addr + size, or -1; a
        /// range that runs past a segment's end is not found.
        /// </summary>
        public int indexSegment(UInt32 addr, UInt32 size)
        {
            for (int i = 0; i < lSegments.Count; i++)
            {
                if ((addr >= lSegments[i].address) && ((addr + size) <= lSegments[i].address + lSegments[i].data.Length))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Index of a segment ending exactly at addr, or -1.
        /// </summary>
        public int indexExtendSegmentBack(UInt32 addr, UInt32 size)
        {
            for (int i = 0; i < lSegments.Count; i++)
            {
                if (addr == lSegments[i].address + lSegments[i].data.Length)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Index of a segment starting exactly at addr + size, or -1.
        /// </summary>
        public int indexExtendSegmentFront(UInt32 addr, UInt32 size)
        {
            for (int i = 0; i < lSegments.Count; i++)
            {
                if (addr + size == lSegments[i].address)
                    return i;
            }

            return -1;
        }



        /// <summary>
        /// Reports true if the start falls inside a segment or the range reaches into one from below.
        /// </summary>
        public bool isOverlap(UInt32 addr, UInt32 size)
        {

                foreach (cSegment c in lSegments)
                {
                    if ((addr >= c.address) && (addr < c.address + c.data.Length))
                        return true;

                    // E.g. with a segment at 0x100 of 0x10 bytes, 8 bytes at 0xFC reach 0x104 and
                    // overlap, while 4 bytes at 0xFC end at 0x100 and only touch it.
                    if (((addr + size) > c.address) && (addr < c.address + c.data.Length))
                        return true;

                }

            return false;

        }

        /// <summary>
        /// Lowest segment start, or UInt32.MaxValue when there are no segments.
        /// </summary>
        public UInt32 minimumAddress
        {
            get
            {
                UInt32 ret = UInt32.MaxValue;
                foreach (cSegment c in lSegments)
                {
                    if (c.address < ret)
                        ret = c.address;
                }
                return ret;
            }
        }

        /// <summary>
        /// Decodes ASCII bytes from addr up to, but not including, the next zero byte in the same
        /// segment; if no zero byte follows before the segment ends, the result is empty. Throws
        /// when addr lies in no segment.
        /// </summary>
        public string getAddressAsString(UInt32 addr)
        {
            int s = indexSegment(addr, 1);
            if (s < 0)
            {
                throw new System.Exception("Adress not found in binary data");
            }
            ASCIIEncoding enc = new ASCIIEncoding();
            string ans = string.Empty;

            int n = (int)(addr - lSegments[s].address);
            for (int i = n; i < lSegments[s].data.Length;i++ )
            {
                if(lSegments[s].data[i] == 0)
                {
                    ans = enc.GetString(lSegments[s].data,n,i-n);
                    break;
                }                
            }

            return ans;
        }

        /// <summary>
        /// Copies size bytes starting at addr; the whole range must lie in a single segment, or it
        /// throws.
        /// </summary>
        public byte[] getAddress(UInt32 addr, UInt32 size)
        {
            byte[] ans = new byte[size];
            int i = indexSegment(addr, size);

            if (i < 0)
            {
                throw new System.Exception("Adress not found in binary data");
            }
           
            // addr minus the segment start is the offset into that segment's data.
            Array.Copy(lSegments[i].data, addr - lSegments[i].address, ans, 0, size);
            return ans;
        }

        /// <summary>
        /// Builds one 'Header:' line, then one cSegment.info line per segment in address order.
        /// </summary>
        public string info()
        {
            string ret = string.Empty;
            ret = ret + "Header: " + header+"\n"; 
            foreach (cSegment c in lSegments)
            {
                ret = ret + c.info()+"\n";
            }
            return ret;
        }


        

        // All data converted as TI-Txt in one string
        public string as_ti_txt()
        {
            string ret = string.Empty;
            foreach (cSegment c in this.lSegments)
            {
                // Each segment opens with '@' and its start address in at least four hex digits.
                ret = ret + "@" + c.address.ToString("X4") + "\n";
                // Sixteen bytes per output line.
                cSegment[] chunks = c.chunks(16, 1);
                foreach ( cSegment cs in chunks)
                {
                    // Take trims the zero padding that chunks adds to the last piece by keeping
                    // only the bytes from cs.address to the segment end; e.g. the last chunk of a
                    // 40-byte segment prints 8 bytes.
                    foreach (byte b in cs.data.Take((int)(c.address + c.data.Length - cs.address)))
                        ret = ret + b.ToString("X2") + " ";
                    ret = ret + "\n";
                }
            }
            return ret;
        }

        
    }


}
