/*
 * Stand-in for the K150 programmer that PICProgrammer drives through PICKit,
 * with a PIC12F629 in its socket.  Not the programmer nor the chip: it
 * answers PICKit's commands on a pseudo-terminal and keeps the chip's memory
 * here, so that what is written is read back.
 */
using System;
using System.Threading;

namespace DeviceStandIn
{
public class K150 : PtyDevice
{
	const ushort ChipId = 0x0F8B;
	public const ushort Calibration = 0x3450;

	// ROM（0x3FFにOSCCAL）とコンフィギュレーションワード（ビット13:12がバンドギャップ、11:9は0と読める）
	public readonly ushort[] Rom = new ushort[1024];
	public ushort Config;

	public K150(string portname) : base(portname)
	{
		erase();
		Rom[0x3FF] = Calibration;
		Config = 0x31FF;
		Start();
	}

	protected override void Serve(byte command)
	{
		switch (command) {
		case 0:		// PICKit.Reset: DTRの無い擬似端末では、コマンドの位置の0がリセット
			Thread.Sleep(100);
			Write((byte)'B', 3);
			while (ReadByte() != 'P') {
			}
			Write((byte)'P');
			break;
		case 3:		// InitialiseVariables
			Read(11);
			Write((byte)'I');
			break;
		case 4:		// VppOn
			Write((byte)'V');
			break;
		case 5:		// VppOff
			Write((byte)'v');
			break;
		case 7:		// WriteROM: 32バイトごとに'Y'、最後に'P'
			int size = ReadByte() << 8 | ReadByte();
			for (int i = 0; i < size; ) {
				Write((byte)'Y');
				byte[] block = Read(32);
				for (int j = 0; j < 32 && i < size; j += 2, i++)
					Rom[i] &= (ushort)(block[j] << 8 | block[j + 1]);
			}
			Write((byte)'P');
			break;
		case 10:	// WriteCalibration
			byte[] d = Read(4);
			Rom[0x3FF] = (ushort)(d[0] << 8 | d[1]);
			Config = (ushort)(d[2] << 8 | d[3]);
			Write((byte)'Y');
			break;
		case 11:	// ReadROM
			byte[] rom = new byte[Rom.Length * 2];
			for (int i = 0; i < Rom.Length; i++) {
				rom[i * 2] = (byte)(Rom[i] >> 8);
				rom[i * 2 + 1] = (byte)Rom[i];
			}
			Write(rom);
			break;
		case 13:	// ReadConfiguration
			ushort config = (ushort)(Config & 0x31FF);
			byte[] c = new byte[27];
			for (int i = 3; i < 25; i++)
				c[i] = 0xFF;
			c[0] = (byte)'C';
			c[1] = ChipId & 0xFF;
			c[2] = ChipId >> 8;
			c[11] = (byte)config;
			c[12] = (byte)(config >> 8);
			c[25] = (byte)Rom[0x3FF];
			c[26] = (byte)(Rom[0x3FF] >> 8);
			Write(c);
			break;
		case 14:	// EraseChip
			erase();
			Write((byte)'Y');
			break;
		case 15:	// EraseCheckROM
			ReadByte();
			Write((byte)(Array.TrueForAll(Rom, word => word == 0x3FFF) ? 'Y' : 'N'));
			break;
		}
	}

	void erase()
	{
		for (int i = 0; i < Rom.Length; i++)
			Rom[i] = 0x3FFF;
		Config = 0x3FFF;
	}
}
}
