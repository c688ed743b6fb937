using System.IO.Ports;

namespace uart
{
public class uartctl:SerialPort
{
/*
*  uartから１バイト送信する
*  返り値
*   true = 成功
*   false = 失敗
*/
public bool putch(byte a)
{
	byte[] b = new byte[1];
	b[0] = a;

	try
	{
	Write(b, 0, 1);
	}catch
	{
		return false;
	}


	return true;
}

/*
*  uartから受信する
*  返り値
*   true = 成功
*   false = 失敗
*  サイズ分受信するまで終了しない
*/
public bool readbyte( byte[] buff, int size )
{
	bool ret = true;

	try
	{
	int gotbytes = 0;
	while(true)
	{
		// Read may return fewer bytes than asked; size holds the remainder, gotbytes the write
		// offset.
		int count = Read(buff, gotbytes, size);
		if(count == size)break;
		size -= count;		
		gotbytes += count;
	}
	}catch
	{
		ret= false;
	}


	return ret;
}
}
}
