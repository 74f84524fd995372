using Jalvanor.BinaryTool;
using System;
using System.IO;

namespace Jalvanor.UpdateTools
{
    public class Applet
    {

        /// <summary>
        /// Commands the applet accepts
        /// </summary>
        enum eCOMMANDS : UInt32
        {
            INIT = 0x00,
            WRITE = 0x02,
            READ = 0x03,
            NONE = 0xFFFFFFFF        
        }

        /// <summary>
        /// f.e. flash memory size or buffer address
        /// </summary>
        public struct sFlashData
        {
            public UInt32 memorySize;     
            public UInt32 bufferAddress;
            public UInt32 bufferSize;
            public UInt16 lockRegionSize;
            public UInt16 numbersLockBits;

            public UInt32 pageSize;
            public UInt32 nbPages;
            public UInt32 appStartPage;
        };

        public sFlashData flashData;

        public Applet()
        {
            // With the default applet start 0x20002000 the mailbox sits at 0x20002040. Word +0x00
            // holds the command, +0x04 the status, and +0x08 onward the arguments and results.
            startAddrApplet = 0x20002000;
            mailboxAddrApplet = startAddrApplet + 0x40;
            startAddrProgramArea = 0x00004000;
            // 0xffffffff means no command has completed yet. Only a status of 0 read back from the
            // mailbox counts as success.
            status = 0xffffffff;
        }

        public Applet(UInt32 _startAddrApplet, UInt32 _startAddrProgramArea)
        {
            startAddrApplet = _startAddrApplet;
            // The mailbox is always 0x40 bytes above the applet start, whatever start address is
            // passed in.
            mailboxAddrApplet = startAddrApplet + 0x40;
            startAddrProgramArea = _startAddrProgramArea;
            status = 0xffffffff;
        }

        /// <summary>
        /// start address of applet
        /// </summary>
        UInt32 startAddrApplet;

        /// <summary>
        /// address of mailbox
        /// </summary>
        private UInt32 mailboxAddrApplet;

        /// <summary>
        /// start address of programmable range
        /// </summary>
        private UInt32 startAddrProgramArea;

        /// <summary>
        /// status
        /// </summary>
        UInt32 status;
        
        /// <summary>
        /// Initilize the applet and reads flash specification
        /// </summary>
        /// <param name="updater"></param>
        public void cmd_init(FWupdater updater)
        {
            //Prepare command in queue
            updater.write_word(mailboxAddrApplet, (uint)eCOMMANDS.INIT);
            // INIT takes three argument words at +0x08, +0x0C and +0x10. They must be in place
            // before run_from_address, because the applet reads the mailbox when it starts.
            updater.write_word(mailboxAddrApplet + 0x08, 0x00); //args0, 1, 2
            updater.write_word(mailboxAddrApplet + 0x0C, 0x04);
            updater.write_word(mailboxAddrApplet + 0x10, 0);

            //Drop into the applet
            updater.run_from_address(startAddrApplet);

            // The applet acknowledges a command by replacing the command word with its bitwise
            // complement. For INIT (0x00) the expected reply is 0xFFFFFFFF.
            UInt32 _cmd = updater.read_word(mailboxAddrApplet);
            status = updater.read_word(mailboxAddrApplet + 0x04);

            if (_cmd != ~(UInt32)Applet.eCOMMANDS.INIT)
            {
                throw new AppletError("Invalid response cmd: 0x" + _cmd.ToString("X8") +
                    " should be: 0x" + ((UInt32)Applet.eCOMMANDS.INIT).ToString("X8"));
            }
            // Any nonzero status aborts before flashData is filled, so flashData keeps its earlier
            // values.
            if (status != 0)
            {
                throw new AppletError("Invalid response status");
            }
            //get result struct
            flashData.memorySize = updater.read_word(mailboxAddrApplet + 0x08);
            flashData.bufferAddress = updater.read_word(mailboxAddrApplet + 0x0C);
            flashData.bufferSize = updater.read_word(mailboxAddrApplet + 0x10);
            flashData.lockRegionSize = updater.read_half_word(mailboxAddrApplet + 0x14);
            flashData.numbersLockBits = updater.read_half_word(mailboxAddrApplet + 0x16);
            flashData.pageSize = updater.read_word(mailboxAddrApplet + 0x18);
            flashData.nbPages = updater.read_word(mailboxAddrApplet + 0x1C);
            flashData.appStartPage = updater.read_word(mailboxAddrApplet +0x20);
        }

        /// <summary>
        /// Write a block of data to memory
        /// </summary>
        /// <param name="updater">the updater device</param>
        /// <param name="addr">destination address</param>
        /// <param name="data">the data to write</param>
        /// <returns>the number of written bytes</returns>
        public UInt32 cmd_write(FWupdater updater, UInt32 addr, byte[] data)
        {
            //copy data to applets ram-space
            updater.write_block(flashData.bufferAddress, data);

            //Prepare command in queue
            updater.write_word(mailboxAddrApplet, (UInt32)eCOMMANDS.WRITE);
            updater.write_word(mailboxAddrApplet + 0x08, flashData.bufferAddress); //args0, 1, 2
            updater.write_word(mailboxAddrApplet + 0x0C, (UInt32)data.Length);
            updater.write_word(mailboxAddrApplet + 0x10, addr);

            //Drop into the applet
            updater.run_from_address(startAddrApplet);

            // For WRITE (0x02) the expected acknowledgement is 0xFFFFFFFD.
            UInt32 _cmd = updater.read_word(mailboxAddrApplet);
            status = updater.read_word(mailboxAddrApplet + 0x04);

            if (_cmd != ~(UInt32)Applet.eCOMMANDS.WRITE)
            {
                throw new AppletError("Invalid response cmd: 0x" + _cmd.ToString("X8") +
                    " should be: 0x" + ((UInt32)Applet.eCOMMANDS.WRITE).ToString("X8"));
            }
            if (status != 0)
            {
                throw new AppletError("Invalid response status");
            }
            //get number of written bytes
            return updater.read_word(mailboxAddrApplet + 0x08);
        }

        /// <summary>
        /// Read a block of data from memory.
        /// This function will override the applets ram-space
        /// </summary>
        /// <param name="updater">the updater device</param>
        /// <param name="addr">source address</param>
        /// <param name="len">the length of bytes to read</param>
        /// <returns>the data array</returns>
        public byte[] cmd_read(FWupdater updater, UInt32 addr, UInt32 len)
        {
            //Prepare command in queue
            updater.write_word(mailboxAddrApplet, (UInt32)eCOMMANDS.READ);
            // The applet fills its RAM buffer at bufferAddress, so len must fit within bufferSize.
            // Any data copied there earlier is overwritten.
            updater.write_word(mailboxAddrApplet + 0x08, flashData.bufferAddress); //args0, 1, 2
            updater.write_word(mailboxAddrApplet + 0x0C, len);
            updater.write_word(mailboxAddrApplet + 0x10, addr);

            //Drop into the applet
            updater.run_from_address(startAddrApplet);

            // For READ (0x03) the expected acknowledgement is 0xFFFFFFFC.
            UInt32 _cmd = updater.read_word(mailboxAddrApplet);
            status = updater.read_word(mailboxAddrApplet + 0x04);

            if (_cmd != ~(UInt32)Applet.eCOMMANDS.READ)
            {
                throw new AppletError("Invalid response cmd: 0x" + _cmd.ToString("X8") +
                    " should be: 0x" + ((UInt32)Applet.eCOMMANDS.READ).ToString("X8"));
            }
            if (status != 0)
            {
                throw new AppletError("Invalid response status");
            }
            //get number of read bytes
            updater.read_word(mailboxAddrApplet + 0x08);
            //read bytes from during buffer
            return updater.read_block(flashData.bufferAddress, len);
        }
        /// <summary>
        /// Upload and execute the applet binary
        /// </summary>
        /// <param name="updater">the updater device</param>
        /// <param name="appletMemoryStream">the applet data stream</param>
        public void uploadAppletBinary(FWupdater updater, MemoryStream appletMemoryStream)
        {
            //read applet binary
            BinaryData appletData = new BinaryData(appletMemoryStream);

            // The applet is written with a single write_block at startAddrApplet, so it must be
            // one contiguous segment.
            if (appletData.numberOfSegments != 1)
            {
                throw new AppletError("Binary data not continious");
            }

            //write applet binary to applet section
            updater.write_block(startAddrApplet, appletData.lSegments[0].data);

            //Execute the applet
            cmd_init(updater);
        }

        /// <summary>
        /// Upload and execute the applet binary
        /// </summary>
        /// <param name="updater">the updater device</param>
        /// <param name="appletFileName">the applet filename</param>
        public void uploadAppletBinary(FWupdater updater, string appletFileName)
        {
            //read applet binary
            BinaryData appletData = new BinaryData(appletFileName);

            if (appletData.numberOfSegments != 1)
            {
                throw new AppletError("Binary data not continious");
            }

            //write applet binary to applet section
            updater.write_block(startAddrApplet, appletData.lSegments[0].data);

            //Execute the applet
            cmd_init(updater);
        }
        /// <summary>
        /// Upload a binary file to flash by using applet functions 'write' 
        /// </summary>
        /// <param name="updater">the updater device</param>
        /// <param name="codeStream">the code data stream</param>
        /// <param name="offset">offset added to code data</param>
        /// <returns>True / false</returns>
        public bool programFile(FWupdater updater, MemoryStream codeStream, UInt32 offset = 0)
        {
            //read codeFile binary
            BinaryData codeData = new BinaryData(codeStream);
            //test if all addresses are inside programmable area
            if (codeData.maximumAddress > flashData.memorySize)
            {
                throw new AppletError("File too large for used flash");
            }
            //test if data are continious
            if (codeData.numberOfSegments != 1)
            {
                throw new AppletError("Binary data not continious");
            }
            //test if file is outside boot-loader area
            if (codeData.minimumAddress < startAddrProgramArea)
            {
                throw new AppletError("File is inside boot loader area");
            }
            //get bytes and addresses, split into chunks not larger than bufferSize
            foreach (BinaryData.cSegment chunk in codeData.lSegments[0].chunks(flashData.bufferSize, 1))
            {
                //write codeblock to flash
                UInt32 result = cmd_write(updater, chunk.address, chunk.data);
                // A short write aborts the whole transfer at once. Flash already written by
                // earlier chunks is left as it is.
                if (result != ((UInt32)chunk.data.Length))
                {
                    throw new AppletError("Incorrect number of written bytes  0x" + result.ToString("X2"));
                }
            }

             return true;
        }

        /// <summary>
        /// Upload a binary file to flash by using applet functions 'write' 
        /// </summary>
        /// <param name="updater">the updater device</param>
        /// <param name="codeFileName">the file to upload</param>
        /// <param name="offset">offset added to code data</param>
        /// <returns>True / false</returns>
        public bool programFile(FWupdater updater, string codeFileName, UInt32 offset = 0)
        {
            //read codeFile binary
            BinaryData codeData = new BinaryData(codeFileName);

            //test if all addresses are inside programmable area
            if (codeData.maximumAddress > flashData.memorySize)
            {
                throw new AppletError("File too large for used flash");
            }
            //test if data are continious
            if (codeData.numberOfSegments != 1)
            {
                throw new AppletError("Binary data not continious");
            }
            //test if file is outside boot-loader area
            if (codeData.minimumAddress < startAddrProgramArea)
            {
                throw new AppletError("File is inside boot loader area");
            }
            //get bytes and addresses, split into chunks not larger than bufferSize
            foreach (BinaryData.cSegment chunk in codeData.lSegments[0].chunks(flashData.bufferSize, 1))
            {
                //write codeblock to flash
                UInt32 result = cmd_write(updater, chunk.address, chunk.data);
                if (result != ((UInt32)chunk.data.Length))
                {
                    throw new AppletError("Incorrect number of written bytes  0x" + result.ToString("X2"));
                }
            }

             return true;
        }

        /// <summary>
        /// Verify the data stored in flash against the provided file stream.
        /// </summary>
        /// <param name="updater"></param>
        /// <param name="codestream"></param>
        /// <param name="offset"></param>
        /// <returns>True, throws on differences</returns>
        public bool verifyFile(FWupdater updater, MemoryStream codestream, UInt32 offset = 0)
        {
            //read data binary
            BinaryData referenceData = new BinaryData(codestream);

            //test for continuous
            if (referenceData.maximumAddress > flashData.memorySize)
            {
                throw new AppletError("File too large for used flash");
            }
            if (referenceData.numberOfSegments != 1)
            {
                throw new AppletError("Binary data not continious");
            }
            // The image length must be a whole multiple of bufferSize/2. For a bufferSize of
            // 0x1000, 0x2800 bytes passes (five 0x800 chunks) and 0x2900 fails.
            if ((referenceData.lSegments[0].data.Length % (flashData.bufferSize/2)) != 0)
            {
                throw new AppletError("Data not aligned to buffersize");
            }

            BinaryData readData = new BinaryData();
            byte[] data;

            //get bytes and addresses, split into chunks not larger than bufferSize
            foreach (BinaryData.cSegment part in referenceData.lSegments[0].chunks(flashData.bufferSize / 2, 1))
            {
                 data = cmd_read(updater, part.address, (UInt32)part.data.Length);
                 // The chunks are collected into a fresh BinaryData so it can be compared with the
                 // reference image as a whole.
                 readData.AddSegment(part.address, data);
            }

            if (referenceData != readData)
            {
                // Counting stops at the 129th difference so a badly mismatched flash does not scan
                // the whole image. The message then reports "over 128".
                const int maxErrors = 128;
                int diffs = 0;
                // Indexes assume both images have the same length, which holds because each chunk
                // is read with the reference chunk's length.
                for (int i = 0; i < readData.lSegments[0].data.Length; i++)
                {
                    if (readData.lSegments[0].data[i] != referenceData.lSegments[0].data[i])
                    {
                        diffs++;
                        if (diffs > maxErrors)
                        {
                            break;
                        }
                    }
                }
                if (diffs > maxErrors)
                {
                    throw new AppletError("Verify detect over " + maxErrors + " differences");
                }
                else
                {
                    throw new AppletError("Verify detect " + diffs + " differences");
                }
            }
            return true;
        }

        /// <summary>
        /// Verify the data stored in flash against the provided file.
        /// </summary>
        /// <param name="updater"></param>
        /// <param name="codeFileName"></param>
        /// <param name="offset"></param>
        /// <returns>True, throws on differences</returns>
        public bool verifyFile(FWupdater updater, string codeFileName, UInt32 offset = 0)
        {
            //read data binary
            BinaryData referenceData = new BinaryData(codeFileName);

            //test for continuous
            if (referenceData.maximumAddress > flashData.memorySize)
            {
                throw new AppletError("File too large for used flash");
            }
            if (referenceData.numberOfSegments != 1)
            {
                throw new AppletError("Binary data not continious");
            }
            // The length must be a multiple of half the buffer size, as in the stream overload.
            if ((referenceData.lSegments[0].data.Length % (flashData.bufferSize / 2)) != 0)
            {
                throw new AppletError("Data not aligned to buffersize");
            }

            BinaryData readData = new BinaryData();
            byte[] data;

            //get bytes and addresses, split into chunks not larger than bufferSize
            foreach (BinaryData.cSegment part in referenceData.lSegments[0].chunks(flashData.bufferSize / 2, 1))
            {
                 data = cmd_read(updater, part.address, (UInt32)part.data.Length);
                 readData.AddSegment(part.address, data);
            }

            if (referenceData != readData)
            {
                // Stops after 129 differences, the same cap as the stream overload.
                const int maxErrors = 128;
                int diffs = 0;
                for (int i = 0; i < readData.lSegments[0].data.Length; i++)
                {
                    if (readData.lSegments[0].data[i] != referenceData.lSegments[0].data[i])
                    {
                        diffs++;
                        if (diffs > maxErrors)
                        {
                            break;
                        }
                    }
                }
                if (diffs > maxErrors)
                {
                    throw new AppletError("Verify detect over " + maxErrors + " differences");
                }
                else
                {
                    throw new AppletError("Verify detect " + diffs + " differences");
                }
            }
            return true;
        }
    }
}
