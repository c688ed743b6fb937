/*
 * Stand-in: starts one of the device stand-ins of this folder on a
 * pseudo-terminal linked at the port path given, until Ctrl+C.
 *   PIC16F88, PIC24FJ64GA002: the PIC writer of Form1 (PicWriter)
 *   PIC12F629: the K150 programmer of PICProgrammer (K150)
 */
using System;
using System.Threading;

namespace DeviceStandIn
{
static class Program
{
	static void Main(string[] args)
	{
		PtyDevice device;
		if (args.Length == 2 && args[1] == "PIC12F629") {
			device = new K150(args[0]);
		} else if (args.Length == 2 && (args[1] == "PIC16F88" || args[1] == "PIC24FJ64GA002")) {
			device = new PicWriter(args[0], args[1]);
		} else {
			Console.WriteLine("Usage: DeviceStandIn <port> PIC16F88|PIC24FJ64GA002|PIC12F629");
			return;
		}
		Console.CancelKeyPress += delegate { device.Dispose(); };
		Console.WriteLine(args[0] + ": " + args[1] + " (stand-in), Ctrl+C to stop");
		Thread.Sleep(Timeout.Infinite);
	}
}
}
