/*
 * Stand-in: the pseudo-terminal that the device stand-ins of this folder play
 * their device on, in place of a serial port with the device behind it.  It
 * opens a pseudo-terminal, links its slave at the path given (such as
 * /dev/ttyUSB0) and hands each command byte that the program sends to Serve.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceStandIn
{
public abstract class PtyDevice : IDisposable
{
	[DllImport("libc", SetLastError = true)]
	static extern int posix_openpt(int flags);
	[DllImport("libc", SetLastError = true)]
	static extern int grantpt(int fd);
	[DllImport("libc", SetLastError = true)]
	static extern int unlockpt(int fd);
	[DllImport("libc")]
	static extern IntPtr ptsname(int fd);
	[DllImport("libc", SetLastError = true)]
	static extern int open(string path, int flags);
	[DllImport("libc")]
	static extern int close(int fd);
	[DllImport("libc", SetLastError = true)]
	static extern IntPtr read(int fd, byte[] buff, IntPtr count);
	[DllImport("libc", SetLastError = true)]
	static extern IntPtr write(int fd, byte[] buff, IntPtr count);
	[DllImport("libc", SetLastError = true)]
	static extern int symlink(string target, string linkpath);
	[DllImport("libc")]
	static extern int unlink(string path);

	const int O_RDWR = 2;
	const int O_NOCTTY = 0x100;

	public readonly string PortName;
	int master;
	int slave;
	volatile bool stopped;

	protected PtyDevice(string portname)
	{
		PortName = portname;
		master = posix_openpt(O_RDWR | O_NOCTTY);
		if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
			throw new IOException("擬似端末を開けませんでした");
		string name = Marshal.PtrToStringAnsi(ptsname(master));
		// スレーブを開いたままにして、プログラムがポートを閉じている間も読めるようにする
		slave = open(name, O_RDWR | O_NOCTTY);
		if (symlink(name, portname) != 0)
			throw new IOException(portname + " を " + name + " にリンクできませんでした");
	}

	// 派生クラスがデバイスを用意してから呼ぶ
	protected void Start()
	{
		Thread thread = new Thread(Run);
		thread.IsBackground = true;
		thread.Start();
	}

	void Run()
	{
		try {
			while (true)
				Serve(ReadByte());
		} catch (EndOfStreamException) {
		}
		close(master);
	}

	// コマンドバイト１つとその引数を受け取り、応答する
	protected abstract void Serve(byte command);

	protected byte ReadByte()
	{
		byte[] b = new byte[1];
		while ((long)read(master, b, (IntPtr)1) != 1) {
			if (stopped)
				throw new EndOfStreamException();
			Thread.Sleep(10);
		}
		return b[0];
	}

	protected byte[] Read(int size)
	{
		byte[] buff = new byte[size];
		for (int i = 0; i < size; i++)
			buff[i] = ReadByte();
		return buff;
	}

	protected void Write(params byte[] buff)
	{
		write(master, buff, (IntPtr)buff.Length);
	}

	public void Dispose()
	{
		stopped = true;
		unlink(PortName);
		close(slave);
	}
}
}
