/*
 * Runs PICProgrammer's entry point against a K150 on a pseudo-terminal and checks the chip memory
 * left behind, then checks the usage text and HexFileReader's error messages.
 */
using System;
using System.IO;
using System.Linq;
using DeviceStandIn;
using PICProgrammer;
using Xunit;

public class PICProgrammerTests
{
	public PICProgrammerTests()
	{
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
	}

	// PICProgrammer の Main を呼び、表示を返す
	static string Main(params string[] args)
	{
		TextWriter stdout = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		try {
			// Console.Out is restored in finally even if Main throws, so later tests keep their
			// output.
			typeof(HexFileReader).Assembly.EntryPoint.Invoke(null, new object[] { args });
		} finally {
			Console.SetOut(stdout);
		}
		return output.ToString();
	}

	[Fact]
	public void ProgramsPic12F629()
	{
		uint[] words = { 0x2805, 0x0000, 0x1683, 0x3007, 0x0099 };
		File.WriteAllLines("pic12.hex", new[] { Hex.Line(0, 0, Hex.Words(2, words)), Hex.Line(0x400E, 0, Hex.Words(2, 0x3FC4)), Hex.Line(0, 1) });
		string port = Path.Combine(Path.GetTempPath(), "k150.test");
		using (var k150 = new K150(port)) {
			Assert.Contains("Programmed Successfully!", Main(port, "pic12.hex"));
			Assert.Equal(words, k150.Rom.Take(words.Length).Select(w => (uint)w));
			Assert.Equal(K150.Calibration, k150.Rom[0x3FF]);
			// & binds tighter than |, so this is 0x31C4: the file's low 9 bits with the chip's
			// bits 13:12 kept.
			Assert.Equal(0x3000 | 0x3FC4 & 0x1FF, k150.Config);
		}
	}

	[Fact]
	public void MainWithOneArgumentPrintsUsage()
	{
		Assert.Equal("Usage: <port>, <file.hex>" + Environment.NewLine, Main("/dev/ttyUSB9"));
	}

	[Theory]
	[InlineData(":02000000052800", "2: CCAAAATTX..XSS, Checksum")]
	[InlineData(":00000003FD", "2: CCAAAATTX..XSS, TT unknown type 03")]
	public void HexFileReaderNamesTheBadLine(string line, string message)
	{
		File.WriteAllLines("bad12.hex", new[] { Hex.Line(0, 0, 0x05, 0x28), line });
		using (var reader = new HexFileReader()) {
			reader.Open("bad12.hex");
			int address, b;
			var e = Assert.Throws<Exception>(() => { while (reader.ReadByte(out address, out b)) { } });
			Assert.StartsWith(message, e.Message);
		}
	}
}
