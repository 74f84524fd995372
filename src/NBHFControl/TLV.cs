/*
 * Builds, sends and parses framed type-length-value datagrams over a serial port. make_frame
 * assembles a tlv_datagram from a frame-type element, a frame counter, a length placeholder and
 * one command element. to_binary_frame fills in the total length, wraps the elements in FrameDef's
 * start and stop bytes with a 16-bit table-driven CRC, and byte-stuffs '|', '[' and ']'. On
 * receipt, readDatagram collects bytes up to the first ']', RemoveCrcFromDatagram undoes the
 * stuffing and strips the CRC, and the tlv_datagram constructor splits the rest into elements that
 * the read_ methods query by id. hf_probe's receive buffer persists between reads, and flush
 * resets it before each send.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;

namespace NBHFControl
{
    /// <summary>
    /// Element ids are 16-bit values written low byte first on the wire; PARA_BL and PARA_FW are
    /// the one-byte arguments that select bootloader or firmware in the Get requests.
    /// </summary>
    public class TlvDef
    {
        public enum TlvId : short
        {
            FrameTyp = 0x01,
            SetFrameCounter = 0x02,
            SetFrameLength = 0x03,
            SetBootMode = 0xC8,
            // bootloader commands
            GetFirmwareVersion = 0x67,
            GetDeviceType = 0x64,
            GetDeviceName = 0x65
        }
        public static readonly Byte[] PARA_BL = { 0x00}; // bootloader
        public static readonly Byte[] PARA_FW = { 0x01}; // firmware
    }



    /// <summary>
    /// One element: on the wire a 2-byte id and a 2-byte data length, both low byte first, followed
    /// by the data; null data is sent with length 0.
    /// </summary>
    internal class tlv_element
    {
        private TlvDef.TlvId frame_type;
        private byte[] data;
        public tlv_element(TlvDef.TlvId type, byte[] data)
        {
            frame_type = type;
            this.data = data;
        }

        public void set_data(byte[] data)
        {
            this.data = data;
        }
        /// <summary>
        /// Decodes all data bytes as UTF-8, as the version and name replies use.
        /// </summary>
        public String get_data_as_string()
        {
            return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
        }

        /// <summary>
        /// The numeric getters read from the start of data in the machine's byte order, as
        /// BitConverter does, and throw if data is too short.
        /// </summary>
        public double get_data_as_double()
        {
            return BitConverter.ToDouble(data, 0);
        }

        public float get_data_as_float()
        {
            return BitConverter.ToSingle(data, 0);
        }
        
        public Int16 get_data_as_short()
        {
            return BitConverter.ToInt16(data, 0);          
        }

        /// <summary>
        /// Reads the index-th group of four values: 16-byte groups of floats or 32-byte groups of
        /// doubles; e.g. index 2 with floats reads offsets 32, 36, 40 and 44. Returns null when the
        /// group runs past the end of data.
        /// </summary>
        public double[] get_data_as_4tuple(int index, bool bMeasValueIsFloat)
        {
            double[] answer = null;
            try
            {
                answer = new double[5];
                for (int i = 0; i != 4; i++)
                {
                    if (bMeasValueIsFloat)
                    {
                        answer[i] = BitConverter.ToSingle(data, (i * 4) + 16*index);
                    } else
                    {
                        answer[i] = BitConverter.ToDouble(data, (i * 8 ) + 32*index);
                    }                   
                }
            } 
            catch
            {
                answer = null;
            }

            return answer;
        }

        public TlvDef.TlvId get_frame_type()
        {
            return this.frame_type;
        }

        /// <summary>
        /// Size of the to_byte_array output: 4 header bytes plus the data.
        /// </summary>
        public int get_binary_length()
        {
            if (data != null)
            {
                return 4 + data.Length;
            }
            else
            {
                return 4;
            }
        }



        /// <summary>
        /// Formats bytes as hyphen-separated hex pairs, e.g. 01-AB-FF.
        /// </summary>
        String  tohexString(byte[] data)
  {
            return BitConverter.ToString(data);

       }

        public String get_data_as_hex_string()
        {
       
            return tohexString(data);
        }


        /// <summary>
        /// E.g. id 0x67 with the single data byte 0x01 becomes 67 00 01 00 01.
        /// </summary>
        public byte[] to_byte_array()
        {
            
            IEnumerable<byte> ans = new byte[] { (byte)(( (Int16)frame_type)& 0xFF), (byte)(( ( (Int16)frame_type >> 8)& 0xFF))};
            if (data != null) {
                ans = ans.Concat(new byte[] { (byte)(data.Length & 0xFF), (byte)((data.Length >> 8) & 0xFF) });
                ans = ans.Concat(data);
            }
            else
            {
                ans = ans.Concat(new byte[] { 0, 0 });
            }

            return ans.ToArray();
        }
    }



    /// <summary>
    /// An ordered element list; valid becomes true only after the parsing constructor finishes.
    /// </summary>
    internal class tlv_datagram
    {
        public bool valid=false;
        
        private List<tlv_element> elements = new List<tlv_element>();
        public tlv_datagram()
        {

        }
        String  tohexString(byte[] data)
        {
            return BitConverter.ToString(data);
        }


        /// <summary>
        /// Parses a frame whose CRC has already been removed and whose stuffing is already undone
        /// (RemoveCrcFromDatagram). Parsing starts at index 1 to skip the start marker and stops
        /// before the final stop byte. A payload shorter than its declared length is only logged, so
        /// a short frame fails with an index exception.
        /// </summary>
        public tlv_datagram(byte[] frame)
        {

            //parse frame
            // no crc check
            // no check end   
            int i = 1;
            do {
                // Each element is read as id low byte, id high byte, length low byte, length high
                // byte, then that many data bytes; e.g. 64 00 03 00 followed by three bytes is a
                // GetDeviceType element with 3 data bytes.
                TlvDef.TlvId Type = (TlvDef.TlvId)(Int16)(frame[i] + (frame[i + 1] << 8));
                i += 2;
                int Len = frame[i];
                Len += (frame[i + 1] << 8);
                i += 2;
                if (frame.Length < Len)
                {
                    System.Console.WriteLine("frame to short: " + frame.Length.ToString()  + " < " + Len.ToString());
                }
                Byte[] data = new byte[Len];
                for (int m = 0; m != Len; m++)
                {
                    data[m] = frame[i + m];
                }


                tlv_element e = new tlv_element(Type, data);
                add_element(e);
                // The loop ends once the index reaches the last byte, which is the stop byte.
                i += Len;
            } while (i < (frame.Length-1));

            this.valid = true;

        }

        public void print_readable()
        {
            for (int i = 0; i != this.elements.Count; i++)
            {
                System.Console.WriteLine("  New frame (" + i.ToString() + "), Type: " + this.elements[i].get_frame_type().ToString());
                System.Console.WriteLine("     Data: " + this.elements[i].get_data_as_hex_string());
            }
        }

        /// <summary>
        /// These three helpers add the fixed header elements; make_frame adds them in this order,
        /// and update_frame_length relies on it.
        /// </summary>
        public void add_frametype_request()
        {
            tlv_element e = new tlv_element(TlvDef.TlvId.FrameTyp, new byte[] { 0x01, 0x00,0x00, 0x00 });
            this.elements.Add(e);
        }

        /// <summary>
        /// The counter is stored as two bytes, low byte first; only its low 16 bits are kept.
        /// </summary>
        public void add_frame_counter(int counter)
        {
            tlv_element e = new tlv_element(TlvDef.TlvId.SetFrameCounter, new byte[] { (byte)(counter & 0xFF),(byte)((counter>>8) & 0xFF) });
            this.elements.Add(e);
        }
        public void add_frame_length()
        {
            tlv_element e = new tlv_element(TlvDef.TlvId.SetFrameLength, new byte[] { 00,00 });
            this.elements.Add(e);
        }



        public void add_frame(TlvDef.TlvId type, byte[] data)
        {
            tlv_element e = new tlv_element(type, data);
            this.elements.Add(e);
        }

        public void add_empty_frame(TlvDef.TlvId type)
        {
            tlv_element e = new tlv_element(type, null);
            this.elements.Add(e);
        }
        public void add_element(tlv_element e)
        {
            this.elements.Add(e);
        }

        /// <summary>
        /// Returns the first element with that id, or null if there is none.
        /// </summary>
        public tlv_element get_element(TlvDef.TlvId type)
        {
            tlv_element ans = null;
            for (int i = 0; i != this.elements.Count; i++)
            {

                if (this.elements[i].get_frame_type() == type)
                {
                    ans = this.elements[i];
                    break;
                }
            }
            return ans;
        }

        public bool contain_element(TlvDef.TlvId type)
        {
            bool ans = false;
            for (int i = 0; i != this.elements.Count; i++)
            {
              if (this.elements[i].get_frame_type() == type)
                {
                    ans = true;
                    break;
                }
            }
            return ans;
        }


    /// <summary>
    /// Sums the wire size of all elements and writes it, low byte first, into the third element,
    /// which must be the frame-length element; e.g. make_frame with a one-byte command gives 8 + 6
    /// + 6 + 5 = 25.
    /// </summary>
    public void update_frame_length()
        {
            int len = 0;
            for (int i = 0; i != this.elements.Count; i++)
            {
                len += this.elements[i].get_binary_length();
            }

            //update length:
            this.elements[2].set_data(new byte[] { (byte)(len & 0xFF), (byte)((len >> 8) & 0xFF) });
        }
    


        public byte[] to_binary_frame()
        {
        


            // The length must be set before serializing, because the elements are copied into the
            // frame below.
            this.update_frame_length();

            IEnumerable<byte> ex = FrameDef.frame_Start;

            for (int i = 0; i != this.elements.Count; i++)
            {
                ex = ex.Concat(this.elements[i].to_byte_array());
            }

            //  crc:
            UInt16 crc = 0xFFFF;
            // The CRC covers every byte after the first, starts from 0xFFFF, and feeds each byte
            // XORed with the CRC's high byte through FrameDef's table.
            for (int i = 1; i < (ex.Count()); i++)
            {
                byte by;
                by = ex.ElementAt(i);
                UInt16 stepA;
                UInt16 stepB;
                stepA = FrameDef.au16CRCTable[(byte)(by ^ (byte)(crc >> 8))];
                stepB = (UInt16)(crc << 8);
                crc = (UInt16)(stepB ^ stepA);
            }





            // The CRC is appended low byte first, then the stop bytes follow.
            ex = ex.Concat(new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) });
            ex = ex.Concat(FrameDef.frame_Stop);

            List<byte> b = new List<byte>(ex.ToArray());



            // Byte stuffing covers all bytes but the first and last: each '|', '[' or ']' is
            // preceded by '|' and XORed with 0x20, e.g. ']' (0x5D) becomes '|' 0x7D. m grows with
            // each insertion so the last byte stays excluded, and i skips past the escaped byte.
            int m = b.Count - 1;
            for (int i = 1; i != m; i++)
            {
                if ((b[i] == '|') | (b[i] == '[') | (b[i] == ']'))
                {
                    b.Insert(i, (byte)'|');
                    b[i + 1] = (byte)(b[i + 1] ^ (byte)0x20);
                    i++;
                    m++;
                }
            }


            return b.ToArray();
        }
    }


    /// <summary>
    /// Talks to one device over the given SerialPort; receiveBuffer collects incoming bytes across
    /// reads, and receiveBufferCount is how many bytes at its start are valid.
    /// </summary>
    class hf_probe
    {
        private int receiveBufferCount;
        private byte[] receiveBuffer = new byte[2400];

        private SerialPort ComPort;

        public hf_probe(SerialPort comport)
        {
            ComPort = comport;
        }
        /// <summary>
        /// Request layout is frame type, counter 0, length placeholder and one command element,
        /// which carries no data when data is null.
        /// </summary>
        public tlv_datagram make_frame(TlvDef.TlvId tlvId, byte[] data =null )
        {
            tlv_datagram ans = new tlv_datagram();

            ans.add_frametype_request();
            ans.add_frame_counter(0);
            ans.add_frame_length();
            if (data == null)
            {
                ans.add_empty_frame(tlvId);
            } else
            {
                ans.add_frame(tlvId, data);
            }
           
          

            return ans;
        }

        /// <summary>
        /// Undoes the byte stuffing, then drops the two CRC bytes and the stop byte and writes
        /// FrameDef.frame_Stop[0] as the last byte. E.g. 30 unstuffed bytes give 28: bytes 0 to 26
        /// plus the stop byte.
        /// </summary>
        public byte[] RemoveCrcFromDatagram(byte[] data)
        {
            int escapeCount = 0;

            for (int i = 0; i < data.Count(); i++)
            {
                if (data[i] == '|') escapeCount = escapeCount + 1;
            }

            byte[] unstuffed = new byte[(data.Count() - escapeCount)];
            int j = 0;
            for (int i = 0; i < data.Count(); i++)
            {
                // An escape byte is dropped, and the byte after it is restored by XOR with 0x20.
                if (data[i] == '|')
                {
                    i = i + 1;
                    unstuffed[j] = data[i];
                    unstuffed[j] = (byte)(unstuffed[j] ^ (byte)0x20);
                }
                else
                {
                    unstuffed[j] = data[i];
                }
                j = j + 1;
            }
            byte[] withoutCrc = new byte[unstuffed.Count() - 2];

            int k = 0;
            for (; k < (unstuffed.Count() - 3); k++)
            {
                withoutCrc[k] = unstuffed[k];
            }
            withoutCrc[k] = FrameDef.frame_Stop[0];
            return withoutCrc;

        }

        /// <summary>
        /// Reads until the buffer holds a ']', then returns the bytes up to and including the first
        /// ']' and moves any bytes after it to the front of the buffer for the next call. With
        /// timeoutMs 0 it waits without limit; otherwise it throws once that many milliseconds have
        /// passed since the call began.
        /// </summary>
        private byte[] readDatagram(ulong timeoutMs = 0)
        {
            int byteCount = 0;
            int bytesRead = 0;
            int bytesToRead = 0;
            DateTime startTime = DateTime.Now;

            do
            {
                bytesToRead = ComPort.BytesToRead;
                // Never read more than the free space left in receiveBuffer.
                if (bytesToRead > receiveBuffer.Length - receiveBufferCount)
                {
                    bytesToRead = receiveBuffer.Length - receiveBufferCount;
                }
                bytesRead = ComPort.Read(receiveBuffer, receiveBufferCount, bytesToRead);
                byteCount += bytesRead;
                receiveBufferCount += bytesRead;

                if (timeoutMs != 0)
                {
                    if ((DateTime.Now.Subtract(startTime).TotalMilliseconds > timeoutMs))
                    {
                        throw new Exception("timeout readDatagram");
                    }
                }

                // find end sequence ']', else wait 10ms until next read()
                // as long as we read 0 bytes, release processor power to avoid 100% cpu usage
                if ((bytesToRead == 0) && !receiveBuffer.Contains((byte)']'))
                {
                    Thread.Sleep(10);
                }

            } while (!receiveBuffer.Contains((byte)']'));

            // The first ']' ends the frame, since stuffing keeps ']' out of frame bodies.
            int msgEnd = Array.IndexOf(receiveBuffer, (byte)']');
            byte[] ans = new byte[msgEnd + 1];
            Array.Copy(receiveBuffer, ans, msgEnd + 1);

            // we want the full receiveBuffer
            if (msgEnd + 1 == receiveBufferCount)
            {
                Array.Clear(receiveBuffer, 0, receiveBuffer.Length);
            } else
            {
                // copy rest of receiveBuffer into temporary byte[] and then clear and copy back
                // why? because theres no method in C# to only clear the first n bytes of an object
                byte[] temp = new byte[receiveBufferCount - ans.Length];
                Array.Copy(receiveBuffer, msgEnd + 1, temp, 0, receiveBufferCount - ans.Length);
                Array.Clear(receiveBuffer, 0, receiveBuffer.Length);
                Array.Copy(temp, receiveBuffer, temp.Length);
            }
            cnt++;

            // The bytes kept after the frame now sit at the start of the buffer, so the count
            // drops by the frame length.
            receiveBufferCount -= ans.Length;
            return ans;
        }

        /// <summary>
        /// Number of datagrams readDatagram has returned.
        /// </summary>
        private int cnt = 0;


        /// <summary>
        /// Discards pending input first, then writes the frame without waiting for a reply.
        /// </summary>
        public void sendOnly_datagram(tlv_datagram datagram)
        {
            flush();
            ComPort.Write(datagram.to_binary_frame(), 0, datagram.to_binary_frame().Count());
        }

        /// <summary>
        /// Flushing first keeps leftover bytes from earlier traffic from being parsed as the reply,
        /// which must then complete within 1000 ms.
        /// </summary>
        public tlv_datagram sendReceive_datagram(tlv_datagram datagram)
        {
            flush();
            ComPort.Write(datagram.to_binary_frame(), 0, datagram.to_binary_frame().Count());
            Byte[] frame = readDatagram (1000);
            frame = RemoveCrcFromDatagram(frame);

            return new tlv_datagram(frame);
        }




        String tohexString(byte[] data)
        {
            return BitConverter.ToString(data);

        }

        byte[] StringToByteArray(String str)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }


        /// <summary>
        /// Sends GetFirmwareVersion with the firmware or bootloader argument and returns the reply
        /// element's text; if the reply lacks that element, get_element returns null and the call
        /// throws.
        /// </summary>
        public String read_fw_version(bool fw)
        {
            tlv_datagram tlv_rx = this.sendReceive_datagram(make_frame(TlvDef.TlvId.GetFirmwareVersion, fw?TlvDef.PARA_FW:TlvDef.PARA_BL));
            return tlv_rx.get_element(TlvDef.TlvId.GetFirmwareVersion).get_data_as_string();
        }

        /// <summary>
        /// Sends SetBootMode with no data and reads no reply.
        /// </summary>
        public void set_boot_mode()
        {
            sendOnly_datagram(make_frame(TlvDef.TlvId.SetBootMode));
        }
        
        /// <summary>
        /// Same request pattern as read_fw_version, but for the device name.
        /// </summary>
        public String read_device_name(bool fw)
        {
            tlv_datagram tlv_rx = this.sendReceive_datagram(make_frame(TlvDef.TlvId.GetDeviceName, fw ? TlvDef.PARA_FW : TlvDef.PARA_BL));
            return tlv_rx.get_element(TlvDef.TlvId.GetDeviceName).get_data_as_string();
        }

        /// <summary>
        /// Same request pattern as read_fw_version, but for the device type.
        /// </summary>
        public String read_device_type(bool fw)
        {
            tlv_datagram tlv_rx = this.sendReceive_datagram(make_frame(TlvDef.TlvId.GetDeviceType, fw ? TlvDef.PARA_FW : TlvDef.PARA_BL));
            return tlv_rx.get_element(TlvDef.TlvId.GetDeviceType).get_data_as_string();
        }


    /// <summary>
    /// Discards the port's input buffer and empties receiveBuffer, so any partly received frame is
    /// lost.
    /// </summary>
    public void flush()
        {
            ComPort.DiscardInBuffer();
            Array.Clear(receiveBuffer, 0, receiveBuffer.Length);
            receiveBufferCount = 0;
        }

    }
}
