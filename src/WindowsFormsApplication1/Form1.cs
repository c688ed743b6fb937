/*
 * Drives a serial-port PIC programmer from a small form: Start opens the chosen port at 115200
 * 8N1, checks the writer with pic.test(), identifies the chip, then writes and verifies the
 * selected hex file. Detection reads a PIC16 ID and looks it up in devicelist.txt, falls back to
 * generic PIC16 sizes for any other plausible ID, and otherwise tries a PIC24 ID. A match fills
 * the shared device fields. Progress goes through putmsg/addmsg into the log box, and window
 * placement, port and file name persist in an ini file named after the form title.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.IO.Ports;

namespace WindowsFormsApplication1
{
public partial class Form1 : Form
{
	/// <summary>
	/// The constructor gives this link a back reference to the form.
	/// </summary>
	private picctl pic = new picctl();

	// device list
	string[] devicelist;
	/// <summary>
	/// Set by devicedetect. eraseblk and writeblk are moduli in pic16pgmwrite, so they must be
	/// non-zero.
	/// </summary>
	uint deviceid = 0;
	uint prgrom = 0;
	uint eraseblk = 0;
	uint writeblk = 0;
	uint eeprom = 0;
	/// <summary>
	/// Start picks PIC16 or PIC24 handling from the first five characters of this name.
	/// </summary>
	string devicename = "未定義のデバイス";

	public Form1()
	{
		InitializeComponent();
		pic.form1 = this;
		try {
			comboBox1.Sorted = true;
			comboBox1.Items.AddRange(SerialPort.GetPortNames());
			// Throws when no ports exist, which lands in the catch that disables Start.
			comboBox1.SelectedIndex = 0;
		} catch {
			putmsg("シリアルポートが見つかりませんでした");
			button1.Enabled = false;
		}
		try {
			// Relative path, so it is read from the working directory. On failure the list is
			// empty, and only the generic PIC16 fallback can match.
			devicelist = File.ReadAllLines("devicelist.txt");
		} catch {
			devicelist = new string[0];
			putmsg("デバイスリストファイルが開けなかった");
		}
		// Runs after the port list is filled so the saved port can be found in it.
		readini();
	}

	private void button2_Click(object sender, EventArgs e)
	{
		if (openFileDialog1.ShowDialog() == DialogResult.OK)
			filename.Text = openFileDialog1.FileName;
	}

	private void button1_Click(object sender, EventArgs e)
	{
		// Also needed because addmsg calls DoEvents, which would otherwise let a second click
		// start a run mid-programming.
		ctlenabled(false);
		clrmsg();
		if (!pic.IsOpen) {
			pic.PortName = comboBox1.Text;
			pic.BaudRate = 115200;
			pic.DataBits = 8;
			pic.Parity = Parity.None;
			pic.StopBits = StopBits.One;
			pic.RtsEnable = Enabled;
			pic.DtrEnable = Enabled;
			pic.Handshake = Handshake.None;
			pic.ReadTimeout = 500;
			pic.WriteTimeout = 500;
			pic.WriteBufferSize = 64;
			pic.ReadBufferSize = 2048;
			try {
				pic.Open();
			} catch {
				putmsg(pic.PortName+" を開けませんでした");
			}
			if (pic.IsOpen) {
				putmsg(pic.PortName+" オープン");
				if(pic.test()) {
					putmsg("ライタ接続良好");
					putmsg("デバイスIDリード");
					if(devicedetect()) {
						putmsg(devicename);
						if(devicename.Substring(0,5)=="PIC16") {
							pic16write(filename.Text);
						}
						if(devicename.Substring(0,5)=="PIC24") {
							pic24write(filename.Text);
						}
					}
				} else {
					putmsg("ライタが見つかりませんでした");
				}
			}
			pic.Close();
			putmsg(pic.PortName+" クローズ");
		} else {
			putmsg("シリアルポートを開いていないのに、開いたことになっている？\r\n再起動してみて");
		}
		ctlenabled(true);
	}

	private bool devicedetect()
	{
		// The mask drops the low four bits: a read of 0x3045 becomes 0x3040 before the lookup.
		deviceid = pic16readdevid() & 0x3FF0;
		if(devicesearch("PIC16"))
			return true;
		// 0 or 0x3FF0 after masking is taken as no PIC16 answer. Any other value gets fixed
		// defaults: prgrom 4096, 32-word erase rows, single-word writes.
		if (0 < deviceid && deviceid < 0x3FF0) {
			devicename = "PIC16シリーズ（未定義）";
			prgrom = 4 * 1024;
			eraseblk = 32;
			writeblk = 1;
			eeprom = 32;
			return true;
		}
		deviceid = pic24readdevid();
		if(devicesearch("PIC24"))
			return true;
		return false;
	}

	/// <summary>
	/// Usable lines are "name,id,prgrom,eraseblk,writeblk,eeprom" with hex fields. Lines that are
	/// empty or don't start with 'P' are skipped. The first match wins.
	/// </summary>
	private bool devicesearch(string devfamily) {
		for (int i = 0; i < devicelist.Length; ++i) {
			if (devicelist[i].Length == 0 || devicelist[i][0] != 'P')
				continue;
			if (devicelist[i].Substring(0, 5) != devfamily)
				continue;
			string[] line = devicelist[i].Split(',');
			if (deviceid != hextoshort(line[1]))
				continue;
			devicename = line[0];
			prgrom = (uint)hextoshort(line[2]);
			eraseblk = (uint)hextoshort(line[3]);
			writeblk = (uint)hextoshort(line[4]);
			eeprom = (uint)hextoshort(line[5]);
			return true;
		}
		return false;
	}

	/// <summary>
	/// HexNumber takes no "0x" prefix. Failure returns -1, which never equals a uint device ID in
	/// the comparison.
	/// </summary>
	private int hextoshort(string str) {
		int iv;
		if (int.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out iv))
			return iv;
		return -1;
	}

	private bool pic16write(string filename)
	{
		bool testok = true;
		uint[] hexrom = new uint[65536];

		if(pic.readhexfile16(filename, hexrom)) {
			uint uiLastAddress = 0;
			// Only the first 8192 words are scanned. Values of 0x3FFF or more count as blank, so
			// writing stops at the last real word.
			for (uint i = 0; i < 8192; i++) {
				if (hexrom[i] < 0x3fff)
					uiLastAddress = i;
			}
			// Index 8198 is 0x2006, six past config start where pic16readdevid reads the ID.
			// Storing the chip's own ID there keeps the config verify from flagging it.
			hexrom[8198] = pic16readdevid();
			putmsg("\r\n書き込み");
			// Each phase re-enters ICSP so its incaddress walk starts from the beginning again.
			pic.pic16enticsp();
			pic16pgmwrite(0, uiLastAddress, hexrom);
			pic.pic16enticsp();
			pic.pic16loadconfig();
			pic16cfgwrite(0x2000, 0x2008, hexrom);
			putmsg("\r\nベリファイ");
			pic.pic16enticsp();
			pic.pic16loadconfig();
			if (pic16verify(0x2000, 0x2008, hexrom) == 0)
				putmsg("\r\nコンフィギュレーションワードベリファイ OK");
			else
				putmsg("コンフィギュレーションワードベリファイエラー");
			pic.pic16enticsp();
			int r = pic16verify(0, uiLastAddress, hexrom);
			if (r == 0)
				putmsg("プログラムメモリベリファイ OK");
			else
				putmsg(string.Format("{0} ベリファイエラー", r));
		}
		return testok;
	}

	/// <summary>
	/// Reads sequentially from wherever the caller positioned the device. startpos only indexes
	/// buff. Returns the mismatch count.
	/// </summary>
	private int pic16verify(uint startpos, uint endpos, uint[] buff)
	{
		int bad = 0;

		for (uint i = startpos; i < endpos + 1; i++) {
			uint r = pic.pic16readpgm();
			if (r != buff[i]) {
				putmsg(String.Format("\r\nerr {0:X4} {1:X4} -> {2:X4}", i, buff[i], r));
				bad++;
			}
			pic.pic16incaddress();
			if ((i % 4) == 0) addmsg(".");
		}
		return bad;
	}

	/// <summary>
	/// Same walk as pic16pgmwrite but with a fixed 8-word erase spacing; each non-blank word is
	/// programmed on its own.
	/// </summary>
	private void pic16cfgwrite(uint startpos, uint endpos, uint[] buff)
	{
		for (uint i = startpos; i < endpos + 1; i++) {
			if (i % 128 == 0)
				addmsg(i.ToString("X4"));
			if ((i % 8) == 0) {
				pic.pic16loadpgm(0xFFFF);
				pic.pic16beginerase();
				addmsg("+");
			}
			if (buff[i] != 0x3FFF) {
				pic.pic16loadpgm(buff[i]);
				pic.pic16beginprogrammingonly();
				addmsg(".");
			}
			pic.pic16incaddress();
		}
	}
	
	/// <summary>
	/// Words are latched until (i+1) reaches a writeblk boundary. The block is then programmed
	/// unless every word was blank: with writeblk 4 and four 0x3FFF words, writecount hits 4 and
	/// programming is skipped.
	/// </summary>
	private void pic16pgmwrite(uint startpos, uint endpos, uint[] buff)
	{
		uint writecount = 0;
		uint i;

		for (i = startpos; i < endpos + 1; i++) {
			if (i % 128 == 0)
				addmsg(i.ToString("X4"));
			if ((i % eraseblk) == 0) {
				pic.pic16loadpgm(0xFFFF);
				pic.pic16beginerase();
				addmsg("+");
			}
			if (buff[i] == 0x3FFF)
				writecount++;
			else
				pic.pic16loadpgm(buff[i]);
			if (((i + 1) % writeblk) == 0) {
				if (writecount != writeblk) {
					pic.pic16beginprogrammingonly();
					addmsg(".");
				}
				writecount = 0;
			}
			pic.pic16incaddress();
		}
		// After the loop i is endpos+1. For endpos 9 and writeblk 8, i=10 and 10%8=2, so words 8–9
		// are still latched and are committed here.
		if ((i % writeblk) != 0) {
			pic.pic16beginprogrammingonly();
			addmsg(".");
		}
	}

	private uint pic16readdevid()
	{
		uint t;
		// After loadconfig, six increments reach the ID word. ICSP is exited before returning.
		pic.pic16enticsp();
		pic.pic16loadconfig();
		for (int i = 0; i < 6; i++)
			pic.pic16incaddress();
		t = pic.pic16readpgm();
		pic.pic16exticsp();
		return t;
	}

	private uint pic24readdevid()
	{
		uint[] t = new uint[2];
		pic.pic24enticsp();
		// Reads two words at 0xFF0000 and returns only the first.
		pic.pic24readmemory(0xFF0000, 2, t);
		pic.pic24exiticsp();
		return t[0];
	}

	private bool pic24write(string filename)
	{
		// Indexed by word. The device address is index*2.
		uint[] hexrom = new uint[0x40000];
		uint lastaddr = 0;
		bool ok = true;
	
		// Entered before the file is read and exited at the end whether or not the read succeeded.
		pic.pic24enticsp();
		if (pic.readhexfile32(filename, hexrom)) {
			uint size = 0;
			uint startaddr = 0;
			for (uint i = 0; i < hexrom.Length; i++) {
				if (hexrom[i] < 0xFFFFFF)
					lastaddr = i;
			}
			putmsg("\r\nチップイレース");
			pic.pic24chiperase();
			putmsg("\r\n書き込み");
			// Groups consecutive non-blank words into runs, each written at its device address
			// with buffer offset startaddr/2. With words 0–2 used and 3 blank, i=3 writes 3 words
			// at address 0, and the next run starts at 8.
			for (uint i = 0; i < lastaddr + 1; i++) {
				if (hexrom[i] < 0xFFFFFF && i != lastaddr) {
					size++;
					continue;
				}
				// The last used word closes the final run.
				if (i == lastaddr)
					size++;
				if (size != 0) {
					pic.pic24writememory(startaddr, startaddr / 2, size, hexrom);
					size = 0;
				}
				startaddr = (i + 1) * 2;
			}
			putmsg("\r\nベリファイ");
			uint start = 0;
			for (uint i = 0; i < lastaddr + 1; i++) {
				if (hexrom[i] < 0xFFFFFF && i != lastaddr) {
					size++;
					continue;
				}
				if (i == lastaddr)
					size++;
				if (size != 0) {
					uint[] rom2 = new uint[size];
					// Each run is read back and compared word by word. Errors report address
					// start+j*2.
					pic.pic24readmemory(start, size, rom2);
					for (int j = 0; j < size; j++) {
						if(rom2[j]!=hexrom[(start>>1)+j]) {
							putmsg(String.Format("err {0,6:X6}: W {1,6:X6} -> R {2,6:X6} ", start + j * 2, hexrom[(start >> 1) + j], rom2[j]));
							ok = false;
						}
					}
					size = 0;
				}
				start = (i + 1) * 2;
			}
			if (ok)
				putmsg("ベリファイOK");
		}
		pic.pic24exiticsp();
		return ok;
	}
	
	public void clrmsg()
	{
		textBox2.Text = "";
	}

	public void putmsg(string msg)
	{
		addmsg(msg + "\r\n");
	}

	public void addmsg(string msg)
	{
		textBox2.AppendText(msg);
		// Lets the log repaint during the long blocking serial loops.
		Application.DoEvents();
	}
	
	/// <summary>
	/// Prints size words from buff[offset], four per row. The row address advances by 8, two per
	/// word.
	/// </summary>
	private void dump32(uint address, uint offset, uint size, uint[] buff)
	{
		for (uint i = offset;;) {
			addmsg(String.Format("\r\n{0:X6} :", address));
			addmsg(String.Format(" {0:X6}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X6}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X6}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X6}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			address += 8;
		}
		putmsg("");
	}
	/// <summary>
	/// Eight words per row, with the address advancing by 8.
	/// </summary>
	private void dump16(uint address, uint offset, uint size, uint[] buff)
	{
		for (uint i = offset;;) {
			addmsg(String.Format("\r\n{0:X4} :", address));
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			addmsg(String.Format(" {0:X4}", buff[i++]));
			if (i > (size + offset - 1))
				break;
			address += 8;
		}
		putmsg("");
	}

	private void saveini()
	{
		// Six lines: X, Y, width, height, port, file name.
		string[] ini = new string[6];
		ini[0] = this.Location.X.ToString();
		ini[1] = this.Location.Y.ToString();
		ini[2] = this.Size.Width.ToString();
		ini[3] = this.Size.Height.ToString();
		ini[4] = comboBox1.Text;
		ini[5] = filename.Text;
		File.WriteAllLines(this.Text + ".ini", ini);
	}

	private void readini()
	{
		try {
			int iv;
			string[] ini = File.ReadAllLines(this.Text + ".ini");
			// Set first so the saved Left/Top take effect.
			this.StartPosition = FormStartPosition.Manual;
			for (int i = 0; i < ini.Length; i++) {
				if (int.TryParse(ini[i], out iv)) {
					switch (i) {
					case 0:
						this.Left = iv;
						break;
					case 1:
						this.Top = iv;
						break;
					case 2:
						this.Width = iv;
						break;
					case 3:
						this.Height = iv;
						break;
					}
				}
				switch (i) {
				case 4:
					// FindString is a prefix match. An unknown port falls back to the first one
					// listed.
					int nInd = comboBox1.FindString(ini[i]);
					if (nInd == -1 && comboBox1.Items.Count != 0)
						nInd = 0;
					comboBox1.SelectedIndex = nInd;
					break;
				case 5:
					this.filename.Text = ini[i];
					break;
				}
			}
		} catch {
		}
	}
	void Form1_FormClosing(object sender, FormClosingEventArgs e)
	{
		saveini();
	}
	void ctlenabled(bool ed)
	{
		button1.Enabled = ed;
		button2.Enabled = ed;
		filename.Enabled = ed;
		comboBox1.Enabled = ed;
	}
}
}
