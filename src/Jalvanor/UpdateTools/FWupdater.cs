/*
 * Drives a device over a serial port using two command sets. The first uses single-character
 * frames to read and write memory words, half-words, bytes and blocks, or to jump to an address.
 * The second uses plain text ending in ';', or a probe object when tlvCommandInterface is set, for
 * version queries, boot entry and buffer clearing. A constructor picks the port, either by name or
 * by finding exactly one WMI-listed serial port with a matching VID and PID, sets the timeouts and
 * opens it through Connect. Each memory command clears both local buffers, writes one frame built
 * by a SerializeCommand overload, then reads a fixed number of raw bytes or one line, rethrowing
 * any failure as FwUpdaterError. Reset_Device and Send_BOOT close the port after sending, so
 * Connect must run again before further commands.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace Jalvanor.UpdateTools
{
    /// <summary>
    /// Thrown by the constructors and command methods. The command methods catch every exception
    /// and throw this one in its place, so only the message reaches the caller and the caught
    /// exception is not kept.
    /// </summary>
    public class FwUpdaterError : Exception
    {
        public FwUpdaterError(String message) : base(message) { }
    }

    public class FWupdater
    {
        /// <summary>
        /// Opened by Connect and closed by Disconnect. Each command method writes to and reads from
        /// it directly, so all exchanges share one connection and its buffers.
        /// </summary>
        private SerialPort serPort;
        /// <summary>
        /// Opcodes that start each frame built by SerializeCommand. For W, H and O, the lower-case
        /// letter is the matching read.
        /// </summary>
        public const char SET_NORMAL_MODE = 'N';
        public const char GO = 'G';
        public const char GET_VERSION = 'V';
        public const char GET_VERSION_Jalvanor = 'v';

        public const char SEND_FILE = 'S';
        public const char RECEIVE_FILE = 'R';

        public const char WRITE_WORD = 'W';
        public const char READ_WORD = 'w';

        public const char WRITE_HALF_WORD = 'H';
        public const char READ_HALF_WORD = 'h';

        public const char WRITE_BYTE = 'O';
        public const char READ_BYTE = 'o';

        public const char RESET_DEVICE = 'Q';

        /// <summary>
        /// Selects the command style for ClearDeviceRXbuffer, Read_V, Read_BL and Send_BOOT only;
        /// the memory commands ignore it.
        /// </summary>
        public bool tlvCommandInterface = false;

        public string serialPortName { get { return serPort.PortName; } }

        struct ComPort
        {
            public string name;
            public string vid;
            public string pid;
            public string description;
        }

        /// <summary>
        /// Capture the four hex digits after VID_ and PID_ in a PNP device ID. The match ignores
        /// case, but the captured text keeps its case.
        /// </summary>
        const string vidPattern = @"VID_([0-9A-F]{4})";
        const string pidPattern = @"PID_([0-9A-F]{4})";

        public FWupdater(String vid, String pid)
        {
            // The comparison is an exact, case-sensitive match against the digits parsed in
            // GetSerialPorts. Exactly one hit is required, so the port is chosen only when it is
            // unique.
            var ports = GetSerialPorts().FindAll(c => c.vid.Equals(vid) && c.pid.Equals(pid));
            if (ports.Count==1)
            {
                serPort = new SerialPort(ports[0].name);
                // Timeouts are in milliseconds. A write blocked for 1 s or a read waiting 3 s
                // throws TimeoutException, which the command methods turn into FwUpdaterError.
                serPort.WriteTimeout = 1000;
                serPort.ReadTimeout = 3000;
                Connect();
            }
            else if (ports.Count==0)
            {
                throw new FwUpdaterError("No device found");
            }
            else
            {
                throw new FwUpdaterError("More than one device found");
            }
        }

        /// <summary>
        /// Delegates to the VID/PID constructor with a fixed pair, so it fails the same way when
        /// zero or several matching ports exist.
        /// </summary>
        public FWupdater() : this("10C4", "0003")
        {
        }

        public FWupdater(String port)
        {
            serPort = new SerialPort();
            serPort.PortName = port;
            // These timeouts are shorter than the VID/PID constructor's: 500 ms for writes and
            // 2000 ms for reads. If Connect fails to open the port, the serial port's own
            // exception propagates, not FwUpdaterError.
            serPort.WriteTimeout = 500;
            serPort.ReadTimeout = 2000;
            Connect();
        }

        ~FWupdater()
        {
            // Disconnect swallows every exception, so a failed close cannot escape from the
            // finalizer.
            Disconnect();
        }

        List<ComPort> GetSerialPorts()
        {
            // The WMI enumeration has no time limit and returns one result per block, so this call
            // waits until every serial port has been listed.
            ManagementObjectSearcher searcher =
            new ManagementObjectSearcher("", "SELECT * FROM WIN32_SerialPort",
                new EnumerationOptions(null, TimeSpan.MaxValue, 1, true, false, true, true, false, true, true));
            List<ComPort> devices = new List<ComPort>();
            foreach (ManagementObject queryObj in searcher.Get())
            {
                ComPort device = default(ComPort);
                device.name = queryObj.GetPropertyValue("DeviceID").ToString();
                // PNPDeviceID is stored in vid first and parsed below. For example, an ID
                // containing VID_1A2B&PID_0003 gives vid 1A2B and pid 0003. An ID without VID_
                // keeps the whole string in vid and leaves pid null.
                device.vid = queryObj.GetPropertyValue("PNPDeviceID").ToString();
                device.description = queryObj.GetPropertyValue("Caption").ToString();
                Match vidMatch = Regex.Match(device.vid, vidPattern, RegexOptions.IgnoreCase);
                Match pidMatch = Regex.Match(device.vid, pidPattern, RegexOptions.IgnoreCase);
                if (vidMatch.Success)
                {
                    device.vid = vidMatch.Groups[1].Value;
                }
                if (pidMatch.Success)
                {
                    device.pid = pidMatch.Groups[1].Value;
                }
                devices.Add(device);
            }
            return (devices);
        }
        public void Disconnect()
        {
            try
            {
                if (serPort.IsOpen)
                {
                    serPort.Close();
                }
            }
            catch (System.Exception)
            { }
        }
        /// <summary>
        /// The frame is the opcode, the address as 8 upper-case hex digits, a comma, the value as 8
        /// hex digits, then '#'. For example, write_word(0x20002040, 2) sends W20002040,00000002#,
        /// which is 19 characters.
        /// </summary>
        private string SerializeCommand(Char command, UInt32 a, UInt32 b)
        {
            return (command.ToString() + a.ToString("X8") + "," + b.ToString("X8") + '#');
        }

        /// <summary>
        /// The 16-bit value is still padded to 8 digits, so 0x1234 becomes 00001234 and each
        /// two-argument frame keeps the same 19-character length.
        /// </summary>
        private string SerializeCommand(Char command, UInt32 a, UInt16 b)
        {
            return (command.ToString() + a.ToString("X8") + "," + b.ToString("X8") + '#');
        }

        /// <summary>
        /// Address-only frame used by the read commands: the comma stays and the value field is
        /// empty, as in w20002040,#.
        /// </summary>
        private string SerializeCommand(Char command, UInt32 a)
        {
            return (command.ToString() + a.ToString("X8") + ",#");
        }

        /// <summary>
        /// A byte is padded the same way, so 0xAB is sent as 000000AB.
        /// </summary>
        private string SerializeCommand(Char command, UInt32 a, byte b)
        {
            return (command.ToString() + a.ToString("X8") + "," + b.ToString("X8") + '#');
        }

        /// <summary>
        /// The opcode is followed directly by '#', as in V#.
        /// </summary>
        private string SerializeCommand(Char command)
        {
            return (command.ToString() + '#');
        }

        public void set_normal_mode()
        {
            try
            {
                String commandBuffer = SerializeCommand(SET_NORMAL_MODE);
                // Discarding both buffers first keeps leftover bytes from an earlier exchange from
                // being taken as the reply to this one. Each command below repeats this step.
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);
            }
            catch
            {
                throw new FwUpdaterError("unable to set normal mode");
            }
        }

        public void run_from_address(UInt32 address)
        {
            try
            {
                // The address is sent in both fields. Only the frame is written and no
                // acknowledgement is read, so the method returns as soon as the write finishes. A
                // caller's next read_word is a separate exchange that waits up to ReadTimeout for
                // its reply.
                string commandBuffer = SerializeCommand(GO, address, address);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);
            }
            catch
            {
                throw new FwUpdaterError("unable to go");
            }
        }

        public string get_version()
        {
            try
            {
                string commandBuffer = SerializeCommand(GET_VERSION);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);
                // ReadLine waits for the port's NewLine terminator, and Trim strips surrounding
                // whitespace such as a trailing carriage return. If no line arrives within
                // ReadTimeout, the call ends in FwUpdaterError.
                return (serPort.ReadLine().Trim());
            }
            catch
            {
                throw new FwUpdaterError("unable to get version");
            }
        }

        public string get_version_jalvanor()
        {
            try
            {
                String commandBuffer = SerializeCommand(GET_VERSION_Jalvanor);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);
                return (serPort.ReadLine().Trim());
            }
            catch
            {
                throw new FwUpdaterError("unable to get version jalvanor");
            }
        }

        public void write_block(UInt32 address, byte[] data)
        {
            try
            {
                // The header carries the address and byte count, and the raw bytes follow with no
                // terminator. An empty array sends a zero-length header and no data; a null array
                // ends in FwUpdaterError.
                string commandBuffer = SerializeCommand(SEND_FILE, address, (UInt32)data.Length);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);
                serPort.Write(data, 0, data.Length);
            }
            catch
            {
                throw new FwUpdaterError("unable to write block");
            }
        }

        public byte[] read_block(UInt32 address, UInt32 length)
        {
            try
            {
                string commandBuffer = SerializeCommand(RECEIVE_FILE, address, length);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);

                // Exactly length bytes are read one at a time. If the device sends fewer, the next
                // ReadByte times out and the whole call fails. A length of zero returns an empty
                // array after the header is sent.
                byte[] response = new byte[length];
                for (int i = 0; i < response.Length; i++)
                {
                    response[i] = (byte)serPort.ReadByte();
                }
                return (response);
            }
            catch
            {
                throw new FwUpdaterError("unable to read block");
            }
        }

        public void write_word(UInt32 address, UInt32 word)
        {
            try
            {
                string commandBuffer = SerializeCommand(WRITE_WORD, address, word);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);

            }
            catch
            {
                throw new FwUpdaterError("unable to write word");
            }
        }

        public UInt32 read_word(UInt32 address)
        {
            try
            {
                string commandBuffer = SerializeCommand(READ_WORD, address);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);

                // The four reply bytes are converted in host byte order, so on a little-endian
                // host the bytes 01 02 03 04 yield 0x04030201.
                byte[] response = new byte[4];
                for (int i = 0; i < response.Length; i++)
                {
                    response[i] = (byte)serPort.ReadByte();
                }
                return (BitConverter.ToUInt32(response, 0));
            }
            catch
            {
                throw new FwUpdaterError("unable to read word");
            }
        }

        public void write_half_word(UInt32 address, UInt16 half_word)
        {
            try
            {
                string commandBuffer = SerializeCommand(WRITE_HALF_WORD, address, half_word);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);

            }
            catch
            {
                throw new FwUpdaterError("unable to write half word");
            }
        }

        public UInt16 read_half_word(UInt32 address)
        {
            try
            {
                string commandBuffer = SerializeCommand(READ_HALF_WORD, address);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);

                // The two reply bytes are converted in host order, so 34 12 becomes 0x1234 on a
                // little-endian host.
                byte[] response = new byte[2];
                for (int i = 0; i < response.Length; i++)
                {
                    response[i] = (byte)serPort.ReadByte();
                }
                return (BitConverter.ToUInt16(response, 0));
            }
            catch
            {
                throw new FwUpdaterError("unable to read half word");
            }
        }

        public void write_byte(UInt32 address, byte b)
        {
            try
            {
                string commandBuffer = SerializeCommand(WRITE_BYTE, address, b);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);

            }
            catch
            {
                throw new FwUpdaterError("unable to write byte");
            }
        }

        public byte read_byte(UInt32 address)
        {
            try
            {
                string commandBuffer = SerializeCommand(READ_BYTE, address);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);

                // The reply is a single raw byte.
                return ((byte)serPort.ReadByte());
            }
            catch
            {
                throw new FwUpdaterError("unable to write word");
            }
        }

        public void Reset_Device()
        {
            try
            {
                string commandBuffer = SerializeCommand(RESET_DEVICE);
                serPort.DiscardInBuffer();
                serPort.DiscardOutBuffer();
                serPort.Write(commandBuffer);
                // The port closes right after the frame is written, so later commands fail until
                // Connect reopens it.
                Disconnect();
            }
            catch
            {
                throw new FwUpdaterError("unable to reset device");
            }
        }

        public void Connect()
        {
            // Opening only when the port is closed lets Connect be called again on an open port
            // without error. The buffers are cleared so the first command starts from empty
            // queues.
            if (!serPort.IsOpen)
            {
                serPort.Open();
                serPort.DiscardOutBuffer();
                serPort.DiscardInBuffer();
            }
        }

        public void ClearDeviceRXbuffer()
        {
            try
            {
                if (tlvCommandInterface)
                {
                    // With the probe interface, only the local buffers are cleared and nothing is
                    // sent to the device.
                    serPort.DiscardInBuffer();
                    serPort.DiscardOutBuffer();
                }
                else
                {
                    // this is an ancient MCU command
                    // this will empty rx buffer 
                    String clearCommand = ";";
                    serPort.DiscardInBuffer();
                    serPort.DiscardOutBuffer();
                    // The ';' is sent twice, with two reply lines read after each. The first
                    // ReadLine that times out leaves the try, so the method returns after at most
                    // one ReadTimeout wait and never reports a failure.
                    serPort.Write(clearCommand);
                    serPort.ReadLine();
                    serPort.ReadLine();
                    serPort.Write(clearCommand);
                    serPort.ReadLine();
                    serPort.ReadLine();
                }
            }
            catch
            { }
        }

        public string Read_V()
        {
            try
            {
                if (tlvCommandInterface)
                {
                    // The probe works on the same open port. The three replies are joined as
                    // name,model,version followed by a semicolon; Read_BL does the same with false
                    // passed to each read.
                    NBHFControl.hf_probe probe = new NBHFControl.hf_probe(serPort);
                    string deviceName = probe.read_device_name(true);
                    string model = probe.read_device_type(true);
                    string version = probe.read_fw_version(true);
                    return deviceName + "," + model + "," + version + ";";
                }
                else
                {
                    // This query ends in ';' instead of '#', and the single reply line is returned
                    // trimmed.
                    const string readVersionCommand = "V?;";
                    serPort.DiscardInBuffer();
                    serPort.DiscardOutBuffer();
                    serPort.Write(readVersionCommand);
                    return serPort.ReadLine().Trim();
                }
            }
            catch
            {
                throw new FwUpdaterError("unable to read V?");
            }
        }

        public string Read_BL()
        {
            try
            {
                if (tlvCommandInterface)
                {
                    NBHFControl.hf_probe probe = new NBHFControl.hf_probe(serPort);
                    string deviceName = probe.read_device_name(false);
                    string model = probe.read_device_type(false);
                    string version = probe.read_fw_version(false);
                    return deviceName + "," + model + "," + version + ";";
                }
                else
                {
                    const string readBootLoaderVersionCommand = "BL?;";
                    serPort.DiscardInBuffer();
                    serPort.DiscardOutBuffer();
                    serPort.Write(readBootLoaderVersionCommand);
                    return serPort.ReadLine().Trim();
                }
            }
            catch
            {
                throw new FwUpdaterError("unable to read BL?");
            }
        }

        public void Send_BOOT()
        {
            try
            {
                if (tlvCommandInterface)
                {
                    NBHFControl.hf_probe probe = new NBHFControl.hf_probe(serPort);
                    probe.set_boot_mode();
                }
                else
                {
                    const string toBootLoaderCommand = "BOOT;";
                    serPort.DiscardInBuffer();
                    serPort.DiscardOutBuffer();
                    serPort.Write(toBootLoaderCommand);
                }
                // Both branches close the port afterwards, so Connect is needed before the next
                // command.
                Disconnect();
            }
            catch
            {
                throw new FwUpdaterError("unable to send BOOT");
            }
        }
    }
}
