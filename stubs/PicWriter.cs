/*
 * Stand-in for the PIC writer that Form1 drives through picctl (mcuctl.cs),
 * with a PIC16F88 or a PIC24FJ64GA002 in its socket.  Not the writer nor the
 * chip: it answers picctl's commands on a pseudo-terminal and keeps the
 * chip's memory here, so that what is written is read back.
 */
using System.Collections.Generic;

namespace DeviceStandIn
{
public class PicWriter : PtyDevice
{
	public readonly string Chip;

	// PIC16: メモリ（ワードアドレス）、カレントアドレス、書き込みラッチ、プログラミングモード
	public readonly uint[] Pic16 = new uint[0x4000];
	uint address;
	bool icsp;
	uint[] latch16 = new uint[4];

	// PIC24: メモリ（アドレス、無いところは消去状態）、W0-W15、ファイルレジスタ、書き込みラッチ
	public readonly Dictionary<uint, uint> Pic24 = new Dictionary<uint, uint>();
	uint[] w = new uint[16];
	uint[] reg = new uint[0x10000];
	uint[] latch24 = new uint[64];
	const uint TBLPAG = 0x0032;
	const uint NVMCON = 0x0760;
	const uint VISI = 0x0784;

	public PicWriter(string portname, string chip) : base(portname)
	{
		Chip = chip;
		for (int i = 0; i < Pic16.Length; i++)
			Pic16[i] = 0x3FFF;
		clearlatch16();
		if (chip == "PIC16F88")
			Pic16[0x2006] = 0x0761;
		if (chip == "PIC24FJ64GA002") {
			Pic24[0xFF0000] = 0x000447;
			Pic24[0xFF0002] = 0x003003;
		}
		Start();
	}

	protected override void Serve(byte command)
	{
		switch (command) {
		case 0x01:	// ICSPに入る
			address = 0;
			icsp = true;
			break;
		case 0x02:	// コンフィギュレーション
			address = 0x2000;
			break;
		case 0x03:	// ラッチに積む
			latch16[address & 3] = (uint)(ReadByte() << 8 | ReadByte());
			break;
		case 0x04:	// 読む（プログラミングモードでなければチップは応えない）
			uint word = Chip == "PIC16F88" && icsp ? Pic16[address] : 0xFFFF;
			Write((byte)(word >> 8), (byte)word);
			return;
		case 0x05:
			address = (address + 1) & 0x3FFF;
			break;
		case 0x06:	// 行の消去
			uint row = address < 0x2000 ? 32u : 8u;
			for (uint i = 0; i < row; i++)
				Pic16[(address & ~(row - 1)) + i] = 0x3FFF;
			clearlatch16();
			break;
		case 0x07:	// ４ワードの書き込み
			for (uint i = 0; i < 4; i++)
				Pic16[(address & ~3u) + i] &= latch16[i];
			clearlatch16();
			break;
		case 0x32:	// 命令の実行
			execute((uint)(ReadByte() << 16 | ReadByte() << 8 | ReadByte()));
			break;
		case 0x33:	// VISIを返す
			Write((byte)(reg[VISI] >> 8), (byte)reg[VISI]);
			return;
		case 0x34:	// ラッチに２ワードずつ32回
			for (int i = 0; i < 64; i += 2) {
				byte[] d = Read(6);
				latch24[i] = (uint)(d[3] << 16 | d[0] << 8 | d[1]);
				latch24[i + 1] = (uint)(d[2] << 16 | d[4] << 8 | d[5]);
				Write(command);
			}
			return;
		case 0x35:	// TBLPAG:W6から２ワード読む
			uint at = reg[TBLPAG] << 16 | w[6];
			uint a = read24(at), b = read24(at + 2);
			w[6] += 4;
			Write((byte)(a >> 8), (byte)a, (byte)(b >> 16), (byte)(a >> 16), (byte)(b >> 8), (byte)b);
			return;
		case 0x31:	// ICSPを出る
			icsp = false;
			break;
		case 0x30:
		case 0xAA:
			break;
		default:
			return;
		}
		Write(command);
	}

	void clearlatch16()
	{
		for (int i = 0; i < 4; i++)
			latch16[i] = 0x3FFF;
	}

	uint read24(uint at)
	{
		uint d;
		return Pic24.TryGetValue(at, out d) ? d : 0xFFFFFF;
	}

	/// <summary>
	/// Only MOV #lit16,Wd, MOV Ws,f, MOV f,Wd and BSET NVMCON,#WR take effect in this stub and any
	/// other code is ignored, while a PIC24 executes every instruction it is given.
	/// </summary>
	void execute(uint code)
	{
		uint f = (code >> 3) & 0xFFFE;
		if ((code & 0xF00000) == 0x200000) {		// MOV #lit16,Wd
			w[code & 0xF] = (code >> 4) & 0xFFFF;
		} else if ((code & 0xF80000) == 0x880000) {	// MOV Ws,f
			reg[f] = w[code & 0xF];
		} else if ((code & 0xF80000) == 0x800000) {	// MOV f,Wd
			w[code & 0xF] = reg[f];
		} else if (code == 0xA8E761) {			// BSET NVMCON,#WR
			if (reg[NVMCON] == 0x404F) {		// プログラムメモリの消去
				foreach (uint at in new List<uint>(Pic24.Keys))
					if (at < 0x800000)
						Pic24.Remove(at);
			}
			if (reg[NVMCON] == 0x4001) {		// ラッチ64ワードを書き込む
				uint row = reg[TBLPAG] << 16 | w[7];
				for (uint i = 0; i < 64; i++)
					Pic24[row + i * 2] = read24(row + i * 2) & latch24[i];
			}
		}
	}
}
}
