/*
 * Drives Form1 through reflection: it sets private controls, calls private button handlers
 * directly, and reads the message box, while a PicWriter answers on a pseudo-terminal linked at
 * the port path. Each test writes its HEX or ini file in the working directory, then checks both
 * the message and the PicWriter's memory. Every PicWriter sits in a using block, because its
 * Dispose removes the link; a leftover link would make the next PicWriter's symlink fail on the
 * same path.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DeviceStandIn;
using WindowsFormsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Form1Tests
{
	const string Port = "/dev/ttyUSB9";

	public Form1Tests()
	{
		// Form1 は devicelist.txt と PICprogrammer.ini を作業フォルダに置く
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
	}

	/// <summary>
	/// GetField returns null for an unknown name, so a mistyped control name fails here with a
	/// NullReferenceException.
	/// </summary>
	static T Get<T>(Form1 form, string name)
	{
		return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	static void Click(Form1 form, string button)
	{
		// The handler runs synchronously on the test thread with a null sender, so anything it
		// shows modally blocks this call.
		typeof(Form1).GetMethod(button + "_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
	}

	// ポートとファイルを選んでスタートを押し、メッセージを返す
	static string Start(Form1 form, string file)
	{
		Get<ComboBox>(form, "comboBox1").SelectedItem = Port;
		Get<TextBox>(form, "filename").Text = file;
		Click(form, "button1");
		return Get<TextBox>(form, "textBox2").Text;
	}

	[Fact]
	public void WritesAndVerifiesPic16F88()
	{
		// ２つの消去行にまたがり、最後の書き込みブロックは途中まで
		uint[] words = Enumerable.Range(0x2800, 35).Select(i => (uint)i).ToArray();
		// HEX byte address 0x400E is word address 0x2007, the configuration word.
		File.WriteAllLines("pic16.hex", new[] { Hex.Line(0, 0, Hex.Words(2, words)), Hex.Line(0x400E, 0, Hex.Words(2, 0x3F38)), Hex.Line(0, 1) });
		using (var writer = new PicWriter(Port, "PIC16F88"))
		using (var form = new Form1()) {
			string msg = Start(form, "pic16.hex");
			Assert.Contains("PIC16F88", msg);
			Assert.Contains("コンフィギュレーションワードベリファイ OK", msg);
			Assert.Contains("プログラムメモリベリファイ OK", msg);
			Assert.Equal(words, writer.Pic16.Take(35));
			// Latches reset to 0x3FFF and writes AND into memory, so the word after the data stays
			// erased.
			Assert.Equal(0x3FFFu, writer.Pic16[35]);
			Assert.Equal(0x3F38u, writer.Pic16[0x2007]);
		}
	}

	[Fact]
	public void WritesAndVerifiesPic24WithExtendedAddress()
	{
		// Each PIC24 word takes 4 bytes in the HEX file, so a byte offset of 4 steps the program
		// address by 2.
		uint[] low = { 0x040200, 0x000000, 0xFA0000 };
		uint[] high = { 0x200012, 0x883B0A };
		// Type-4 records set the upper 16 address bits; 0x0001 gives byte address 0x10000, which
		// is program address 0x8000.
		File.WriteAllLines("pic24.hex", new[] {
			Hex.Line(0, 4, 0x00, 0x00), Hex.Line(0, 0, Hex.Words(4, low)),
			Hex.Line(0, 4, 0x00, 0x01), Hex.Line(0, 0, Hex.Words(4, high)), Hex.Line(0, 1) });
		using (var writer = new PicWriter(Port, "PIC24FJ64GA002"))
		using (var form = new Form1()) {
			string msg = Start(form, "pic24.hex");
			Assert.Contains("PIC24FJ64GA002", msg);
			Assert.Contains("ベリファイOK", msg);
			Assert.Equal(low, new uint[] { writer.Pic24[0], writer.Pic24[2], writer.Pic24[4] });
			Assert.Equal(high, new uint[] { writer.Pic24[0x8000], writer.Pic24[0x8002] });
		}
	}

	[Fact]
	public void StartChecksTheFile()
	{
		// The record bytes sum to 0x2F, so the checksum should be 0xD1, not 00.
		File.WriteAllLines("bad.hex", new[] { ":02000000052800", Hex.Line(0, 1) });
		using (var writer = new PicWriter(Port, "PIC16F88"))
		using (var form = new Form1()) {
			// An erase would turn this word into 0x3FFF, so keeping 0x1234 shows that neither bad
			// file reached the chip.
			writer.Pic16[0] = 0x1234;
			Assert.Contains("ファイルが開けなかった", Start(form, ""));
			Assert.Contains("チェックサムエラー", Start(form, "bad.hex"));
			Assert.Equal(0x1234u, writer.Pic16[0]);
		}
	}

	[Fact]
	public void StartOpensAndKeepsATypedPort()
	{
		File.Delete("PICprogrammer.ini");
		var form = new Form1();
		using (new PicWriter(Port, "PIC16F88")) {
			form.Show();
			// 一覧に無いポートを打ち込む
			Get<ComboBox>(form, "comboBox1").Text = Port;
			Click(form, "button1");
			Assert.Contains("ライタ接続良好", Get<TextBox>(form, "textBox2").Text);
			form.Close();
		}
		// After Close, the typed port must appear as the fifth line of the ini file.
		Assert.Equal(Port, File.ReadAllLines("PICprogrammer.ini")[4]);
	}

	[Fact]
	public void CancelledFileDialogKeepsTheFile()
	{
		using (var form = new Form1()) {
			form.Show();
			Get<TextBox>(form, "filename").Text = "pic16.hex";
			// The timer ticks on the UI thread inside the dialog's modal loop and cancels the last
			// open form, so Click returns.
			var timer = new Timer { Interval = 200 };
			timer.Tick += delegate {
				timer.Stop();
				Application.OpenForms.Cast<Form>().Last().DialogResult = DialogResult.Cancel;
			};
			timer.Start();
			Click(form, "button2");
			Assert.Equal("pic16.hex", Get<TextBox>(form, "filename").Text);
		}
	}

	[Fact]
	public void KeepsPortFileAndPosition()
	{
		File.Delete("PICprogrammer.ini");
		using (new PicWriter("/dev/ttyUSB8", "PIC16F88"))
		using (new PicWriter(Port, "PIC16F88")) {
			var form = new Form1();
			form.Show();
			form.Location = new Point(40, 30);
			Get<ComboBox>(form, "comboBox1").SelectedItem = Port;
			Get<TextBox>(form, "filename").Text = "pic16.hex";
			form.Close();
			using (var again = new Form1()) {
				Assert.Equal(new Point(40, 30), again.Location);
				Assert.Equal(Port, Get<ComboBox>(again, "comboBox1").SelectedItem);
				Assert.Equal("pic16.hex", Get<TextBox>(again, "filename").Text);
			}
		}
	}
}
