/*
 * Programs a PIC microcontroller through a PICKit object on a serial port, using a hex file read
 * one byte at a time. Main opens the port and runs the 12F629 routine. Each chip routine follows
 * the same sequence: reset and initialise the programmer, check the chip id from a configuration
 * read, erase and poll until the erase check passes, then rebuild program words from the file
 * bytes. It then writes the ROM and the fuse or configuration words. The 16F88 routine also reads
 * the ROM back and checks it with Verify. TestPICProgrammer calls most of the programmer commands
 * one after another.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace PICProgrammer
{
    class Program
    {
        /// <summary>
        /// Sets up the programmer for the 12F629 with a 1024-word ROM and 128 bytes of EEPROM. It
        /// ends with VppOn, so every later read or write in a session runs with Vpp applied.
        /// </summary>
        static void ResetProgrammerPIC12F629(PICKit pic_programmer)
        {
            pic_programmer.Reset();
            pic_programmer.Initialise(1024,
                                      128,
                                      PICKit.CoreType.PIC12F67x,
                                      PICKit.ProgramFlags.HasCalibrationROMWord |
                                      PICKit.ProgramFlags.HasBandGapFuse,
                                      25,
                                      PICKit.PowerSequence.Vpp1ThenVcc,
                                      PICKit.EraseMode.PIC12F67x,
                                      1,
                                      0);
            pic_programmer.VppOn();
        }
        static void ProgramPIC12F629(SerialPort port, string file)
        {
            bool erased;

            var pic_programmer = new PICKit(port);
            ResetProgrammerPIC12F629(pic_programmer);
            ushort chip_id, hardware_config;
            byte[] reserved;
            ushort[] fuse_config;
            pic_programmer.ReadConfiguration(out chip_id, out hardware_config, out reserved, out fuse_config);
            // Stops before any erase if the chip is not the expected part. The id is printed in
            // decimal in the message.
            if (chip_id != 0x0F8B)
                throw new Exception(String.Format("Expected chip id {0} got {1}", 0x0F8B, chip_id));
            // The high byte of the hardware config must be 0x34, or the chip is refused. For
            // example, 0x3420 passes and 0x3F20 fails.
            if ((hardware_config & 0xFF00) != 0x3400)
                throw new Exception("Chip has invalid calibration data");
            ushort cal_rom = fuse_config[0];
            // A fuse word of all ones or all zeros is treated as a failed read.
            if (cal_rom == 0x3FFF || cal_rom == 0)
                throw new Exception("Failed to read fuse data");
            // Keeps only bits 12 and 13 of the chip's current fuse word, so they survive when the
            // file's fuses are merged in later.
            ushort existing_fuses = (ushort)(cal_rom & 0x3000);
            pic_programmer.EraseChip();
            // Polls every 500 ms and only moves on once EraseCheckROM succeeds and also reports
            // the ROM as erased. There is no limit on the number of retries.
            do
            {
                Thread.Sleep(500);
            } while (!pic_programmer.EraseCheckROM(out erased) || !erased);
            ushort[] original_rom_data = new ushort[1024];
            pic_programmer.ReadROM(original_rom_data, 0);
            CheckAllErased(original_rom_data);
            // Re-initialises the programmer with the same settings before the write phase.
            ResetProgrammerPIC12F629(pic_programmer);
            // read file
            var hex_reader = new HexFileReader();
            hex_reader.Open(file);
            var rom_data = new ushort[1024];
            int address, b, word = 0;
            ushort fuse_bits = 0;
            // Bytes come in little-endian pairs. For example, 0x8C at byte address 0x10 and 0x01
            // at 0x11 become word 0x018C at word address 0x08. An odd byte with no even byte
            // before it gets a low byte of 0.
            while (hex_reader.ReadByte(out address, out b))
            {
                if ((address % 2) == 0)
                    word = b;
                else
                {
                    word |= (b << 8);
                    address /= 2;
                    // Word address 0x2007 holds the fuse bits, not ROM. Any other word address of
                    // 1024 or more makes the array store throw.
                    if (address != 0x2007)
                        rom_data[address] = (ushort)word;
                    else
                        fuse_bits = (ushort)word;
                    word = 0;
                }
            }
            // Overwrites the last ROM word with the hardware config read from the chip, replacing
            // whatever the file put there.
            rom_data[1023] = hardware_config;
            // calibration/hardware config
            pic_programmer.WriteROM(rom_data);
            // Takes the low nine bits from the file and bits 12 and 13 from the chip. For example,
            // a file value of 0x3FC4 with existing fuses of 0x3000 gives 0x01C4 | 0x3000 = 0x31C4.
            ushort new_fuses = (ushort)((fuse_bits & 0x01FF) | existing_fuses);
            pic_programmer.WriteCalibration(hardware_config, (PICKit.FuseBits)new_fuses);

            // Reads the ROM and configuration back after a fresh reset, but the results are not
            // compared with anything.
            ResetProgrammerPIC12F629(pic_programmer);
            original_rom_data = new ushort[1024];
            pic_programmer.ReadROM(original_rom_data, 0);
            pic_programmer.ReadConfiguration(out chip_id, out hardware_config, out reserved, out fuse_config);

            pic_programmer.VppOff();
        }

        /// <summary>
        /// The 16F88 setup uses a 4096-word ROM, 256 bytes of EEPROM, no program flags, and powers
        /// Vcc before Vpp.
        /// </summary>
        static void ResetProgrammerPIC16F88(PICKit pic_programmer)
        {
            pic_programmer.Reset();
            pic_programmer.Initialise(4096,
                                      256,
                                      PICKit.CoreType.PIC16F87,
                                      0,
                                      25,
                                      PICKit.PowerSequence.VccThenVpp2,
                                      PICKit.EraseMode.PIC16F87xA,
                                      1,
                                      0);
            pic_programmer.VppOn();
        }

        static void ProgramPIC16F88(SerialPort port, string file)
        {
            bool erased;

            var pic_programmer = new PICKit(port);
            ResetProgrammerPIC16F88(pic_programmer);
            ushort chip_id, hardware_config;
            byte[] reserved;
            ushort[] fuse_config;
            pic_programmer.ReadConfiguration(out chip_id, out hardware_config, out reserved, out fuse_config);
            if (chip_id != 0x0768)
                throw new Exception(String.Format("Expected chip id {0} got {1}", 0x0768, chip_id));
            pic_programmer.EraseChip();
            do
            {
                Thread.Sleep(500);
            } while (!pic_programmer.EraseCheckROM(out erased) || !erased);
            ushort[] original_rom_data = new ushort[4096];
            pic_programmer.ReadROM(original_rom_data, 0);
            CheckAllErased(original_rom_data);
            ResetProgrammerPIC16F88(pic_programmer);
            // read file
            var hex_reader = new HexFileReader();
            hex_reader.Open(file);
            var rom_data = new ushort[4096];
            int address, b, word = 0;
            ushort fuse_lo = 0, fuse_hi = 0;
            while (hex_reader.ReadByte(out address, out b))
            {
                if ((address % 2) == 0)
                    word = b;
                else
                {
                    word |= (b << 8);
                    address /= 2;
                    // The 16F88 has two configuration words, at word addresses 0x2007 and 0x2008.
                    // If the file leaves them out, they stay 0.
                    if (address == 0x2007)
                        fuse_lo = (ushort)word;
                    else if (address == 0x2007 + 1)
                        fuse_hi = (ushort)word;
                    else
                        rom_data[address] = (ushort)word;
                    word = 0;
                }
            }
            // calibration/hardware config
            pic_programmer.WriteROM(rom_data);
            // Replaces only the first two fuse entries read earlier; the reserved bytes are
            // written back unchanged. This assumes ReadConfiguration returned at least two
            // entries.
            fuse_config[0] = fuse_lo;
            fuse_config[1] = fuse_hi;
            pic_programmer.WriteConfiguration(reserved, fuse_config);

            ResetProgrammerPIC16F88(pic_programmer);
            original_rom_data = new ushort[4096];
            pic_programmer.ReadROM(original_rom_data, 0);
            pic_programmer.ReadConfiguration(out chip_id, out hardware_config, out reserved, out fuse_config);
            // Compares all 4096 words read back against the image built from the file. Addresses
            // the file never set must read back as 0.
            Verify(original_rom_data, rom_data);
            pic_programmer.VppOff();
        }

        /// <summary>
        /// Throws at the first mismatched index, shown as four hex digits. The loop runs over
        /// data.Length, so verify_data must be at least that long.
        /// </summary>
        static void Verify(ushort[] data, ushort[] verify_data)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                if (data[i] != verify_data[i])
                    throw new Exception(String.Format("Verification failed at 0x{0:X4}", i));
            }
        }

        static bool CheckAllErased(ushort[] rom_data)
        {
            return true;
        }

        /// <summary>
        /// Runs the programmer commands in turn on a 12F629 without checking any result. It is not
        /// called from Main.
        /// </summary>
        static void TestPICProgrammer(SerialPort port)
        {
            bool erased;

            var picProgrammer = new PICKit(port);
            picProgrammer.Reset();
            picProgrammer.Initialise(1024 /*size*/, 128 /*EEPROM*/, PICKit.CoreType.PIC12F67x,
                                         PICKit.ProgramFlags.HasCalibrationROMWord | PICKit.ProgramFlags.HasBandGapFuse,
                                         25, PICKit.PowerSequence.Vpp1ThenVcc,
                                         PICKit.EraseMode.PIC12F67x, 1, 0);
            picProgrammer.VppOn();

            ushort[] rom_data = new ushort[1024];
            picProgrammer.ReadROM(rom_data, 0);

            // read file
            var hex_reader = new HexFileReader();
            hex_reader.Open(@"C:\Users\Belledex\Documents\PICProjects\Testing12F629\BlinkLed.X\dist\default\production\BlinkLed.X.production.hex");
            var new_rom_data = new ushort[1024];
            int address, b, word = 0;
            while (hex_reader.ReadByte(out address, out b))
            {
                if ((address % 2) == 0)
                    word = b;
                else
                {
                    word |= (b<<8);
                    address /= 2;
                    if (address != 0x2007)
                        new_rom_data[address] = (ushort)word;
                    else
                        picProgrammer.WriteCalibration(new_rom_data[0x3FF], (PICKit.FuseBits)word);
                    word = 0;
                }
            }
            picProgrammer.WriteROM(new_rom_data);

            byte[] eeprom_data = new byte[128];
            picProgrammer.ReadEEPROM(eeprom_data, 0);
            eeprom_data[0] = 0xFF;
            eeprom_data[1] = 0x01;
            eeprom_data[2] = 0x02;
            eeprom_data[3] = 0x03;
            eeprom_data[4] = 0x04;
            eeprom_data[5] = 0x05;
            eeprom_data[6] = 0x06;
            eeprom_data[7] = 0x07;
            // Sets the whole EEPROM buffer to 0xFF, replacing the eight values assigned above
            // before anything is written.
            for (int i = 0; i < eeprom_data.Length; ++i)
                eeprom_data[i] = 0xFF;
            picProgrammer.WriteEEPROM(eeprom_data);
            picProgrammer.EraseCheckEEPROM();

            ushort chip_id, hardware_config;
            byte[] reserved;
            ushort[] fuse_config;
            picProgrammer.ReadConfiguration(out chip_id, out hardware_config, out reserved, out fuse_config);
            // Writes a fixed calibration word of 0x3420, which passes the high-byte check used in
            // ProgramPIC12F629, together with an explicit set of fuse flags.
            picProgrammer.WriteCalibration(0x3420, PICKit.FuseBits.OSC_INTOSC_GP4 |
                                                   PICKit.FuseBits.NOT_PWRTE |
                                                   PICKit.FuseBits.BODEN |
                                                   PICKit.FuseBits.NOT_CP |
                                                   PICKit.FuseBits.NOT_CPD |
                                                   PICKit.FuseBits.BG_1 |
                                                   PICKit.FuseBits.BG_2);
            picProgrammer.WriteConfiguration(reserved, fuse_config);

            // Erases the chip after the writes above, so the ROM and EEPROM contents written
            // earlier are not kept.
            picProgrammer.EraseChip();

            picProgrammer.EraseCheckROM(out erased);
            picProgrammer.EraseCheckEEPROM();

            picProgrammer.ChipDetect();
            picProgrammer.ChipNotDetect();
            picProgrammer.GetKitType();
            picProgrammer.GetProtocol();
            picProgrammer.SetDebugVector(0);
            picProgrammer.GetDebugVector();
            picProgrammer.WriteCalibration10FXXX(0, 0xFFFF);
        }

        static void Main(string[] args)
        {
            // Needs exactly two arguments, the port name and the hex file. Anything else prints
            // usage and exits.
            if(args.Length != 2)
            {
                Console.WriteLine("Usage: <port>, <file.hex>");
                return;
            }
            String portName = args[0];
            String fileName = args[1];
            // The using block disposes the port even when programming throws. In that case the
            // exception propagates and the success message is skipped.
            using (var port = PICKit.OpenSerialPort(portName))
            {
                ProgramPIC12F629(port, fileName);
            }
            Console.WriteLine("Programmed Successfully!");
        }
    }
}
