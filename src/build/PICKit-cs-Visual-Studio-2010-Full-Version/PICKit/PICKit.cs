/*
 * Drives a PIC programmer board over a serial port using a single-byte command protocol.
 * OpenSerialPort creates the port, and the constructor only stores it. Reset must run first: it
 * pulses DTR, reads a two-byte greeting holding the kit type and enters command mode with a 'P'
 * handshake. Initialise then sends the chip geometry and sets the initialised flag and the ROM and
 * EEPROM sizes that later commands check and use as bounds. Each command writes its Commands byte
 * and payload, then reads single-character replies, throwing on anything unexpected. Bulk writes
 * are paced by the programmer, which sends 'Y' for each block it wants.
 */
using System;
using System.IO.Ports;

namespace PICProgrammer
{
    internal class PICKit
    {
        private SerialPort _port;
        private KitTypeEnum _kit_type;
        private System.Random _random_for_echo_test;

        /// <summary>
        /// Values count up from 0x00 in declaration order, and each value is the byte sent on the
        /// wire. Inserting or reordering members changes the byte sent for every command that
        /// follows.
        /// </summary>
        protected enum Commands : byte
        {
            NOP = 0x00,
            Quit,
            Echo,
            InitialiseVariables,
            VppOn,
            VppOff,
            VppCycle,
            WriteROM,
            WriteEEPROM,
            WriteConfiguration,
            WriteCalibration,
            ReadROM,
            ReadEEPROM,
            ReadConfiguration,
            EraseChip,
            EraseCheckROM,
            EraseCheckEEPROM,
            WriteFuse18FXXX,
            ChipDetect,
            ChipNotDetect,
            GetVersion,
            GetProtocol,
            ProgramDebugVector,
            ReadDebugVector,
            ProgramClibration10FXXX,
        } ;

        /// <summary>
        /// Several names share one value, so they all send the same core byte in Initialise.
        /// </summary>
        public enum CoreType : byte
        {
            PIC18F6x2x = 0,
            PIC18Fx230 = 1,
            PIC18Fx330 = 1,
            PIC18Fxx = 2,
            PIC18F2xx8 = 2,
            PIC16F87 = 3,
            PIC16F88 = 3,
            PIC12C50x = 4,
            PIC12C67x = 5,
            PIC16C50x = 5,
            PIC16Cxxx = 5,
            PIC16C8x = 6,
            PIC16F8x = 6,
            PIC16F87x = 6,
            PIC16F62x = 6,
            PIC16F7x = 7,
            PIC16F7x7 = 7,
            PIC12F67x = 8,
            PIC16F87xA = 9,
            PIC16F818 = 10,
            PIC16F57 = 11,
            PIC10Fxxx = 12,
        } ;

        /// <summary>
        /// Sent as a single byte in Initialise, so values above 255 would be truncated by the cast.
        /// </summary>
        public enum EraseMode : int
        {
            PIC16C8x = 0,
            PIC16F8x = 0,
            PIC1687x = 0,
            PIC16F7x = 1,
            PIC12F67x = 2,
            PIC16F7x7 = 3,
            PIC18Fxxxx = 4,
            PIC16F87xA = 5,
            PICF818 = 5,
            PICF87 = 5,
            PIC10Fxxx = 6,
            PIC16F57 = 7,
        }

        [FlagsAttribute]
        public enum ProgramFlags : byte
        {
            HasCalibrationROMWord = 0x01,
            HasBandGapFuse = 0x02,
            SetSinglePanelAccess18F = 0x04,
            SmallVoltagedelay = 0x08
        }

        public enum PowerSequence : byte
        {
            VccOnly = 0x00,
            VccThenVpp1 = 0x01,
            VccThenVpp2 = 0x02,
            Vpp1ThenVcc = 0x03,
            Vpp2ThenVcc = 0x04
        }

        /// <summary>
        /// The low three bits form one oscillator selection value, not separate flags, so OSC_LP
        /// and BG_0 are both zero and cannot be tested with HasFlag.
        /// </summary>
        [FlagsAttribute]
        public enum FuseBits
        {
            OSC_LP = 0x00,
            OSC_XT = 0x01,
            OSC_HS = 0x02,
            OSC_EC = 0x03,
            OSC_INTOSC_GP4 = 0x04,
            OSC_INTOSC_CLKOUT = 0x05,
            OSC_RC_GP4 = 0x06,
            OSC_RC_CLKOUT = 0x07,
            WDTE = 0x08,
            NOT_PWRTE = 0x10,
            MCLRE = 0x20,
            BODEN = 0x40,
            NOT_CP = 0x80,
            NOT_CPD = 0x100,
            BG_0 = 0x000,
            BG_1 = 0x1000,
            BG_2 = 0x2000,
            BG_3 = 0x3000,
        }

        public enum KitTypeEnum : byte
        {
            K128 = 0,
            K149A = 1,
            K149B = 2,
            K150 = 3,
            K170 = 4,
            K182 = 5,
            K185 = 6,
            /// <summary>
            /// Held until Reset reads the kit type byte from the programmer.
            /// </summary>
            Unknown = 0xff
        }

        private int _rom_size_in_words;
        private int _eeprom_size_bytes;
        /// <summary>
        /// Zero until Initialise sets it to 0x3f; EraseCheckROM sends it as its parameter byte.
        /// </summary>
        private byte _chip_blank_high_addr;
		/// <summary>
		/// Cleared by Reset and set only after the programmer acknowledges Initialise. Commands
		/// that call CheckInitialised throw while it is false.
		/// </summary>
		private bool _programmer_initialised;
        
		public static SerialPort OpenSerialPort(string port_name)
        {
            SerialPort port = new SerialPort(port_name);

            port.BaudRate = 19200;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            // The read timeout bounds every ReadPort call, so a silent programmer makes
            // SerialPort.Read throw a TimeoutException after 500 ms.
            port.ReadTimeout = 500;

            port.Open();

            return port;
        }

        public PICKit(SerialPort port)
        {
            _port = port;
            _random_for_echo_test = new Random();
			_programmer_initialised = false;
            _rom_size_in_words = 0;
            _eeprom_size_bytes = 0;
            _chip_blank_high_addr = 0;
            _kit_type = KitTypeEnum.Unknown;
        }

        private KitTypeEnum KitType { get { return _kit_type; } }

        /// <summary>
        /// The programmer loses its setup on reset, so Initialise must be sent again afterwards.
        /// </summary>
        public void Reset()
        {
            _programmer_initialised = false;

            // Sends the NOP byte, which gets no reply.
            WritePort(0);

            // Wait for a little while then flush the input buffer
            System.Threading.Thread.Sleep(5);
            // The buffer is flushed before the reset pulse so that stale bytes are not read as the
            // greeting.
            _port.DiscardInBuffer();

            // Toggle DTR to reset the PICKit;
            _port.DtrEnable = true;
            _port.DtrEnable = false;

            // Wait for the kit to be initialised
            System.Threading.Thread.Sleep(35);

            // Clear any remaining bytes 
            byte[] drain = new byte[2];

            // The greeting is two bytes: a fixed marker, then the kit type byte that is stored in
            // _kit_type.
            ReadPort(drain);

            if (drain[0] != 0x42)
            {
                throw new Exception("Expected 'D' from programmer after RESET");
            }

            _kit_type = (KitTypeEnum)drain[1];

            EnterCommandMode();
        }

        /// <summary>
        /// Loops because SerialPort.Read can return fewer bytes than asked for. The call returns
        /// only once the whole buffer is filled, or a timeout exception escapes.
        /// </summary>
        void ReadPort(byte[] buff)
        {
            int offset = 0;
            do
            {
                int count = _port.Read(buff, offset, (buff.Length - offset));
                offset += count;

            } while (offset != buff.Length);
        }

        byte ReadPort()
        {
            byte[] buff = new byte[1];
            ReadPort(buff);
            return buff[0];
        }

        void WritePort(byte[] buff)
        {
            _port.Write(buff, 0, buff.Length);
        }
        void WritePort(byte b)
        {
            byte[] buff = new byte[1];
            buff[0] = b;
            WritePort(buff);
        }

        void AckCommand(char expected)
        {
            byte ack;
            if ((ack = ReadPort()) != (byte)expected)
            {
                throw new Exception("Expected '" + expected + "', got '" + (char)ack + "' instead");
            }
        }

        char ReadAck()
        {
            return (char)ReadPort();
        }

        /// <summary>
        /// For 0x1234, LoByte gives 0x34 and HiByte gives 0x12.
        /// </summary>
        byte LoByte(ushort word)
        {
            return (byte)word;
        }

        byte HiByte(ushort word)
        {
            return (byte)(word >> 8);
        }

        /// <summary>
        /// MakeWord(0x12, 0x34) gives 0x1234.
        /// </summary>
        ushort MakeWord(byte hiword, byte loword)
        {
            return (ushort)((hiword << 8) | loword);
        }

		void CheckInitialised()
		{
			if (!_programmer_initialised)
			{
				throw new Exception("Programmer not initialised");
			}
		}

        /// <summary>
        /// The programmer must echo 'P'; both Reset and the chip detect commands rely on this
        /// handshake to return to command mode.
        /// </summary>
        protected void EnterCommandMode()
        {
            WritePort((byte)'P');

            AckCommand('P');
        }

        public void NOP()
        {
            WritePort((byte)Commands.NOP);
            // no resonse 
        }

        public void Quit()
        {
            WritePort((byte)Commands.Quit);
            // no response
        }

        public void EchoTest()
        {
            // Next(255) yields 0 to 254, and the programmer must send back exactly that byte.
            byte magic = (byte)_random_for_echo_test.Next(255);

            byte[] buff = new byte[2];

            buff[0] = (byte)Commands.Echo;
            buff[1] = magic;

            WritePort(buff);

            byte echo = ReadPort();

            if (echo != magic)
            {
                throw new Exception("Echo test failed");
            }
        }

        /// <summary>
        /// Sends a 12-byte packet: the command byte, then the ROM and EEPROM sizes high byte first
        /// (2048 words = 0x0800 gives 0x08, 0x00), then core type, flags, delay, power sequence,
        /// erase mode, retries and over-program count. Local state changes only after the 'I'
        /// acknowledgement, so a failed ack leaves the programmer marked uninitialised.
        /// </summary>
        public void Initialise(UInt16 rom_size_in_words, UInt16 eeprom_size_in_bytes, CoreType core_type, ProgramFlags programming_flags, byte programming_delay_in_100us, PowerSequence power_sequence, EraseMode erase_mode, byte retries, byte over_program)
        {
            byte romsize_lo_byte = LoByte(rom_size_in_words);
            byte romsize_hi_byte = HiByte(rom_size_in_words);
            byte eepromsize_lo_byte = LoByte(eeprom_size_in_bytes);
            byte eepromsize_hi_byte = HiByte(eeprom_size_in_bytes);

            byte[] buff = new byte[12];
            buff[0] = (byte)Commands.InitialiseVariables;
            buff[1] = romsize_hi_byte;
            buff[2] = romsize_lo_byte;
            buff[3] = eepromsize_hi_byte;
            buff[4] = eepromsize_lo_byte;
            buff[5] = (byte)core_type;
            buff[6] = (byte)programming_flags;
            buff[7] = programming_delay_in_100us;
            buff[8] = (byte)power_sequence;
            // EraseMode is int-based and is narrowed to a byte here.
            buff[9] = (byte)erase_mode;
            buff[10] = retries;
            buff[11] = over_program;

            WritePort(buff);

            AckCommand('I');

            _programmer_initialised = true;

            _rom_size_in_words = rom_size_in_words;
            _eeprom_size_bytes = eeprom_size_in_bytes;
            _chip_blank_high_addr = 0x3f;
        }

        public void VppOn()
        {
			CheckInitialised ();

            WritePort((byte)Commands.VppOn);

            AckCommand('V');
        }

        public void VppOff()
        {
            WritePort((byte)Commands.VppOff);

            AckCommand('v');
        }

        public void VppCycle()
        {
 			CheckInitialised ();

           WritePort((byte)Commands.VppCycle);

            AckCommand('V');
        }

        /// <summary>
        /// Packs up to 16 words, high byte first, into a block that is always 32 bytes, advancing
        /// index past the words used. With 20 words, the first call packs words 0 to 15 and leaves
        /// index at 16. The second packs words 16 to 19 into the first 8 bytes and leaves the other
        /// 24 bytes zero.
        /// </summary>
        byte[] FillDataBlock(UInt16[] data, ref int index)
        {
            byte[] buff = new byte[32];

            int offset = 0;
            while (offset < 32 && index < data.Length)
            {
                buff[offset++] = (byte)(data[index] >> 8);
                buff[offset++] = (byte)(data[index]);

                ++index;
            }

            return buff;
        }

        /// <summary>
        /// Sends the word count high byte first, then answers each 'Y' from the programmer with one
        /// 32-byte block. The loop ends on the first reply that is not 'Y'. 'P' means success; 'N'
        /// is followed by four bytes of failure detail; anything else throws.
        /// </summary>
        public void WriteROM(UInt16[] data)
        {
			CheckInitialised ();

            UInt16 romsize = (UInt16)data.Length;

            if (romsize > _rom_size_in_words)
            {
                throw new Exception("ROM data must be less than ROM size of " + _rom_size_in_words);
            }
            
            // send the write command
            byte[] cmd = new byte[3];  
            cmd[0] = (byte)Commands.WriteROM;
            cmd[1] = HiByte(romsize);
            cmd[2] = LoByte(romsize);

            WritePort(cmd);

            // write up to 32 bytes of ROM data at a time
            int index = 0;

            char ack;
            do
            {
                ack = ReadAck();

                if (ack != 'Y')
                {
                    break;
                }

                byte[] buff = FillDataBlock(data, ref index);

                WritePort(buff);
                
            } while (ack == 'Y');

            if (ack == 'P')
            {
                return;

            }

            if (ack == 'N')
            {
                // read the response
                byte[] buff = new byte[4];

                ReadPort(buff);

                // The failure address comes back high byte first and one past the failing word, so
                // bytes 0x00, 0x11 give address 0x0010.
                short address = (short)((buff[0] << 8 | buff[1]) - 1);
                short read_data = (short)(buff[2] << 8 | buff[3]);

                throw new Exception(string.Format("Write ROM Failed at address 0x{0:X4}, read_data = 0x{1:X4}, expected = 0x{2:X4}", address, read_data, data[address]));
            }

            throw new Exception("Unexpected result '" + ack + "'");
        }

        /// <summary>
        /// The length must be even because the programmer is fed two bytes per 'Y'. If it asks for
        /// more than the data holds, the missing bytes are sent as 0xff.
        /// </summary>
        public void WriteEEPROM(byte[] data)
        {
			CheckInitialised();

            UInt16 eepsize = (UInt16)data.Length;

            if (eepsize > _eeprom_size_bytes)
            {
                throw new ArgumentException("EEPROM data must be less than the EEPROM size of " + _eeprom_size_bytes);
            }

            if (eepsize % 2 != 0)
            {
                throw new ArgumentException("EEPROM data length must be multiple of 2");
            }

            byte[] cmd = new byte[3];
            cmd[0] = (byte)Commands.WriteEEPROM;
            cmd[1] = HiByte(eepsize);
            cmd[2] = LoByte(eepsize);

            WritePort(cmd);

            byte[] buff = new byte[2];

            int index = 0;
            char ack;
            do
            {
                ack = ReadAck();
                if (ack != 'Y')
                {
                    break;
                }

                // Index advances only while data remains, so a request past the end gets 0xff,
                // 0xff.
                buff[0] = (index >= data.Length) ? (byte)0xff : data[index++];
                buff[1] = (index >= data.Length) ? (byte)0xff : data[index++];

                WritePort(buff);
            } while (ack == 'Y');

            if (ack == 'P')
            {
                return;

            }

            throw new Exception("Unexpected result '" + ack + "'");
        }

        /// <summary>
        /// Sends a fixed 25-byte packet with a 4-byte id and one fuse word, low byte first. This is
        /// the opposite of the high-first order used for ROM words and sizes. The id length is
        /// checked before initialisation, so a bad id throws ArgumentException even on an
        /// uninitialised programmer.
        /// </summary>
        public void WriteConfiguration14bit(byte[] id, UInt16 fuse)
        {
            if (id.Length != 4)
            {
                throw new ArgumentException("id must be 4 bytes long");
            }

			CheckInitialised ();

            byte[] buff = new byte[] { (byte)Commands.WriteConfiguration,
                               0x30, 0x30,  // Magic value 
                               0x00, 0x00, // ids[0], ids[1]
                               0x00, 0x00, // ids[2], ids[3]
                               0x46, 0x46, 0x46, 0x46,   // Unused
                               0x00, 0x00, // Fuse word - low byte, high byte
                               0xff, 0xff, // Fuse 3-10 - Unimplemented
                               0xff, 0xff, 
                               0xff, 0xff, 
                               0xff, 0xff, 
                               0xff, 0xff,
                               0xff, 0xff 
                             } ;
            buff[3] = id[0];
            buff[4] = id[1];
            buff[5] = id[2];
            buff[6] = id[3];

            buff[11] = LoByte(fuse);
            buff[12] = HiByte(fuse);

            WritePort(buff);

            AckCommand('Y');
        }

        public void WriteConfiguration(byte[] id, UInt16[] fuses)
        {
            WriteConfigurationEx(Commands.WriteConfiguration, id, fuses);
        }

        /// <summary>
        /// Uses the same 25-byte layout as WriteConfiguration14bit, filled with 8 id bytes and 7
        /// fuse words. Each fuse word is sent low byte first, so 0x3FF1 goes out as 0xF1, 0x3F.
        /// </summary>
        protected void WriteConfigurationEx(Commands command, byte[] id, UInt16[] fuses)
        {
            if (id.Length != 8)
            {
                throw new ArgumentException("id must be 8 bytes long");
            }

            if (fuses.Length != 7)
            {
                throw new ArgumentException("fuses must be 7 words long");
            }

            CheckInitialised();

            byte[] buff = new byte[25];
            buff[0] = (byte)command;

            buff[1] = 0x30;
            buff[2] = 0x30;  // Magic value 

            buff[3] = id[0];
            buff[4] = id[1];
            buff[5] = id[2];
            buff[6] = id[3];

            buff[7] = id[4];
            buff[8] = id[5];
            buff[9] = id[6];
            buff[10] = id[7];

            buff[11] = LoByte(fuses[0]);
            buff[12] = HiByte(fuses[0]);

            buff[13] = LoByte(fuses[1]);
            buff[14] = HiByte(fuses[1]);

            buff[15] = LoByte(fuses[2]);
            buff[16] = HiByte(fuses[2]);

            buff[17] = LoByte(fuses[3]);
            buff[18] = HiByte(fuses[3]);

            buff[19] = LoByte(fuses[4]);
            buff[20] = HiByte(fuses[4]);

            buff[21] = LoByte(fuses[5]);
            buff[22] = HiByte(fuses[5]);

            buff[23] = LoByte(fuses[6]);
            buff[24] = HiByte(fuses[6]);

            WritePort(buff);

            AckCommand('Y');
        }

        /// <summary>
        /// Unlike the configuration packets, the calibration and fuse words go out high byte first.
        /// A reply of 'F' or 'C' names which of the two writes failed.
        /// </summary>
        public void WriteCalibration(UInt16 calibration, FuseBits fuse)
        {
            CheckInitialised();

            byte[] buff = new byte[5];

            buff[0] = (byte)Commands.WriteCalibration;

            buff[1] = HiByte(calibration);
            buff[2] = LoByte(calibration);
            buff[3] = HiByte((UInt16)fuse);
            buff[4] = LoByte((UInt16)fuse);

            WritePort(buff);

            char ack = ReadAck();

            if (ack == 'Y')
            {
                return;
            }

            if (ack == 'F')
            {
                throw new Exception("Fuse writing error");
            }

            if (ack == 'C')
            {
                throw new Exception("Calibration writing error");
            }

            throw new Exception("Unexpected result '" + ack + "'");
        }


        /// <summary>
        /// The programmer streams the whole ROM from address 0 as big-endian words after a single
        /// command byte. Words below start_addr are read and dropped, and the rest fill data. For
        /// start_addr 0x10 and four slots, words 0 to 15 are skipped, words 16 to 19 go to
        /// data[0..3], and the method stops once addr reaches 20.
        /// </summary>
        public void ReadROM(UInt16[] data, UInt16 start_addr = 0)
        {
            if ((start_addr + data.Length) > _rom_size_in_words)
            {
                throw new ArgumentException("Start Address and data length must not exceed ROM size of " + _rom_size_in_words);
            }

            WritePort((byte)Commands.ReadROM);

            UInt16 max_addr = (UInt16)(start_addr + data.Length);
            UInt16 addr = 0;

            byte[] buff = new byte[2];

            while (addr < _rom_size_in_words)
            {
                ReadPort(buff);

                UInt16 word = (UInt16)(buff[0] << 8 | buff[1]);

                if (addr >= start_addr)
                {
                    data[addr - start_addr] = word;
                }

                ++addr;

                if (addr == max_addr)
                { 
                    // read remaining ROM data into the bit bucket
                    if ((_port.BytesToRead / 2) + addr < _rom_size_in_words)
                    {
                        WritePort(0);
                    }

                    _port.DiscardInBuffer();
                    return;
                }
            }
        }

        /// <summary>
        /// Works the same way as ReadROM, but one byte per address. The bounds check uses the
        /// EEPROM size, and the early stop compares waiting bytes against that size.
        /// </summary>
        public void ReadEEPROM(byte[] data, UInt16 start_addr = 0)
        {
            if ((start_addr + data.Length) > _eeprom_size_bytes)
            {
                throw new ArgumentException("Start Address and data length must not exceed EEPROM size of " + _eeprom_size_bytes);
            }

            WritePort((byte)Commands.ReadEEPROM);

            UInt16 max_addr = (UInt16)(start_addr + data.Length);
            UInt16 addr = 0;

            while (addr < _rom_size_in_words)
            {
                byte b = ReadPort();

                if (addr >= start_addr)
                {
                    data[addr - start_addr] = b;
                }

                ++addr;

                if (addr == max_addr)
                {
                    // read remaining EEPROM data into the bit bucket
                    if ((_port.BytesToRead) + addr < _eeprom_size_bytes)
                    {
                        WritePort(0);
                    }

                    _port.DiscardInBuffer();
                    return;
                }
            }
        }

        /// <summary>
        /// Expects a 27-byte reply starting with 'C'. Every word in it is low byte first, so bytes
        /// 0x34, 0x12 give 0x1234. The layout is chip id at 1 to 2, ids at 3 to 10, seven fuses at
        /// 11 to 24 and calibration at 25 to 26.
        /// </summary>
        public void ReadConfiguration(out UInt16 chip_id, out UInt16 calibration, out byte[] ids, out UInt16[] fuses)
        {
            WritePort((byte)Commands.ReadConfiguration);

            byte[] buff = new byte[27];

            ReadPort(buff);

            char type = (char)buff[0];

            if (type != 'C')
            {
                throw new Exception("Expected 'C' got '" + type + "'");
            }

            chip_id = MakeWord(buff[2], buff[1]);

            ids = new byte[8];
            ids[0] = buff[3];
            ids[1] = buff[4];
            ids[2] = buff[5];
            ids[3] = buff[6];
            ids[4] = buff[7];
            ids[5] = buff[8];
            ids[6] = buff[9];
            ids[7] = buff[10];

            fuses = new UInt16[7];
            fuses[0] = MakeWord(buff[12], buff[11]);
            fuses[1] = MakeWord(buff[14], buff[13]);
            fuses[2] = MakeWord(buff[16], buff[15]);
            fuses[3] = MakeWord(buff[18], buff[17]);
            fuses[4] = MakeWord(buff[20], buff[19]);
            fuses[5] = MakeWord(buff[22], buff[21]);
            fuses[6] = MakeWord(buff[24], buff[23]);

            calibration = MakeWord(buff[26], buff[25]);
        }

        public void EraseChip()
        {
            WritePort((byte)Commands.EraseChip);

            AckCommand('Y');
        }

        /// <summary>
        /// Sends the blank-check parameter from Initialise, then reads replies until one decides
        /// the result. 'B' replies are skipped. 'Y' returns true with calibration_erased set. 'C'
        /// returns true with it left false. 'N' returns false. Any other reply throws.
        /// </summary>
        public bool EraseCheckROM(out bool calibration_erased)
        {
            byte[] buff = new byte[2];

            buff[0] = (byte)Commands.EraseCheckROM;
            buff[1] = _chip_blank_high_addr;

            WritePort(buff);

            char ack;

            calibration_erased = false;

            for (;;)
            {
                ack = ReadAck();

                if (ack == 'Y')
                {
                    calibration_erased = true;
                    return true;
                }

                if (ack == 'C')
                {
                    return true;
                }

                if (ack == 'N')
                {
                    return false;
                }

                if (ack != 'B')
                {
                    break;
                }
            }

            throw new Exception("Unexpected '" + ack + "'");
        }

        public bool EraseCheckEEPROM()
        {
            WritePort((byte)Commands.EraseCheckEEPROM);

            char ack = ReadAck();

            if (ack == 'Y')
            {
                return true;
            }

            if (ack == 'N')
            {
                return false;
            }

            throw new Exception("Unexpected '" + ack + "'");
        }

        public void WriteFuses()
        {
            WritePort((byte)Commands.WriteFuse18FXXX);

            AckCommand('Y');
        }

        /// <summary>
        /// After the 'A' acknowledgement, the method waits 100 ms. Exactly one waiting byte, which
        /// must be 'Y', means a chip is present, and command mode is re-entered. Otherwise a full
        /// Reset is done, which clears the initialised flag and requires Initialise again.
        /// </summary>
        public bool ChipDetect()
        {
            WritePort((byte)Commands.ChipDetect);

            AckCommand('A');

            bool present = false;

            System.Threading.Thread.Sleep(100);

            if (_port.BytesToRead == 1)
            {
                AckCommand('Y');
                present = true;

                EnterCommandMode();
            }
            else
            {
                Reset();
            }

            return present;
        }

        /// <summary>
        /// Uses the same 100 ms wait and the same single 'Y' test as ChipDetect, but always
        /// re-enters command mode instead of resetting. It returns true when the 'Y' arrived.
        /// </summary>
        public bool ChipNotDetect()
        {
            WritePort((byte)Commands.ChipNotDetect);

            AckCommand('A');

            bool present = false; 
            
            System.Threading.Thread.Sleep(100);

            if (_port.BytesToRead == 1)
            {
                AckCommand('Y');
                present = true;
            }

            EnterCommandMode();

            return present;
        }

        public KitTypeEnum GetKitType()
        {
            WritePort((byte)Commands.GetVersion);

            // The raw byte is cast directly, so a value with no matching member is returned as a
            // bare number.
            return (KitTypeEnum)ReadPort();
        }

        /// <summary>
        /// Each of the four reply bytes becomes one char of the returned string.
        /// </summary>
        public string GetProtocol()
        {
            WritePort((byte)Commands.GetProtocol);

            byte[] buff = new byte[4];

            ReadPort(buff);

            char[] ch = new char[buff.Length];
            for (int i = 0; i < buff.Length; ++i)
            {
                ch[i] = (char)buff[i];
            }

            return new string(ch);
        }

        /// <summary>
        /// Addresses wider than 24 bits are rejected before sending. The three bytes go out high
        /// first, so 0x012345 is sent as 0x01, 0x23, 0x45.
        /// </summary>
        public void SetDebugVector(uint addr)
        {
            if (addr > 0xffffff)
            {
                throw new ArgumentException("Debug vector address must be 24bits or less");
            }

            byte hi = (byte)(addr>>16);
            byte mi = (byte)(addr>>8);
            byte lo = (byte)(addr);

            byte[] buff = new byte[4];
            
            buff[0] = (byte)Commands.ProgramDebugVector;
            buff[1] = hi;
            buff[2] = mi;
            buff[3] = lo;

            WritePort(buff);

            char ack = ReadAck();

            if (ack == 'Y')
            {
                return;
            }

            if (ack == 'N')
            {
                throw new Exception(string.Format("Failed to set debug vector at 0x{0:X6}", addr));
            }

            throw new Exception("Unexpected '" + ack + "'");
        }

        /// <summary>
        /// The four-byte reply must begin with zero; the next three bytes form the address, high
        /// byte first.
        /// </summary>
        public uint GetDebugVector()
        {
            WritePort((byte)Commands.ReadDebugVector);

            byte[] buff = new byte[4];

            ReadPort(buff);

            if (buff[0] != 0)
            {
                throw new Exception("Unexpected '" + buff[0] + "'");
            }

            uint addr = (uint)(buff[1] << 16 | buff[2] << 8 | buff[3]);

            return addr;
        }

        /// <summary>
        /// Both words go out high byte first. 'C' reports a failure on the main calibration word
        /// and 'B' on the backup word.
        /// </summary>
        public void WriteCalibration10FXXX(UInt16 calibration, UInt16 backup_calibration)
        {
            byte[] buff = new byte[5];

            buff[0] = (byte)Commands.ProgramClibration10FXXX;

            buff[1] = HiByte(calibration);
            buff[2] = LoByte(calibration);
            buff[3] = HiByte(backup_calibration);
            buff[4] = LoByte(backup_calibration);

            WritePort(buff);

            char ack = ReadAck();

            if (ack == 'Y')
            {
                return;
            }

            if (ack == 'C')
            {
                throw new Exception("Failed to write calibration word");
            }

            if (ack == 'B')
            {
                throw new Exception("Failed to write backup calibration word");
            }

            throw new Exception("Unexpected '" + ack + "'");
        }
    }
}
