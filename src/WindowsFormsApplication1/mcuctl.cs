/*
 * Drives a serial-port PIC programmer and loads Intel HEX files into word buffers. Every device
 * operation is a command byte sent with putch, followed by a blocking readbyte that expects either
 * the command echoed back or a fixed number of data bytes. The PIC24 routines are sequences of
 * sixserialexe instruction codes, with results read back through regoutserialexe or pic24regout.
 * The HEX readers fill a buffer sized by the caller, and the write routines then consume it word
 * by word. Progress and errors go to form1, which must be assigned before any method that calls
 * putmsg or addmsg.
 */
using System;
using uart;


namespace WindowsFormsApplication1
{
public class picctl:uartctl
{
public Form1 form1;

/*
*  Intel HEX形式の１６bit分の命令を読み込む
*  各命令は４桁で記述する
*/
public bool readhexfile16(string filename, UInt32[] buff )
{
int i, j;
string[] ss;
UInt32 addr=0, addr_last=0;

for(i=0; i!= buff.Length; i++)
 buff[i] = 0x3fff;

try
{
 ss = System.IO.File.ReadAllLines( filename );
}catch
{
	form1.putmsg("ファイルが開けなかった");
	return(false);
}


for(i=0; i!=ss.Length; i++)
{
	// Empty lines and lines not starting with ':' are skipped, so text between records is
	// tolerated.
	if(ss[i].Length == 0 || ss[i][0] != ':')continue;

	j = 1;
	int bytenum;		//バイトサイズ
	int sum;
	int r;

	sum = 0;
	bytenum = chartobyte(ss[i].Substring(j,2));

	// Sums every byte pair after the colon, including the trailing checksum; for a count of 0x10
	// the pairs start at 1, 3, ..., 41. A valid record leaves the low byte of the sum at zero, and
	// a non-hex pair forces sum to 1 so that it fails the same test.
	while(bytenum * 2 + 10 >= j)
	{
		r = chartobyte( ss[i].Substring(j,2) );
		if(r == -1)
		{
			sum=1;
			break;
		}
		sum += r;
		j += 2;
	}

	if((sum & 0xff) != 0)
	{
		form1.putmsg("チェックサムエラー");
		return(false);
	}

	// The 16-bit load offset is a byte address, and halving it gives the word index; for example,
	// offset 0x0010 writes from buff[8].
	addr_last = (UInt32)(chartobyte(ss[i].Substring(3,2))<<8);
	addr_last += (UInt32)chartobyte(ss[i].Substring(5,2));

	addr = addr_last/2;

	UInt32 dd;
	switch(chartobyte(ss[i].Substring(7,2)))
	{
	case 0:	//通常レコード
		// Data bytes come in little-endian pairs, so "8C30" stores 0x308C; buff must reach the
		// highest word the file addresses.
		for(j=9; j<9+bytenum*2; )
		{
			dd = (UInt32)chartobyte( ss[i].Substring(j,2) );j+=2;
			dd += (UInt32)(chartobyte( ss[i].Substring(j,2) )<<8);j += 2;
			buff[addr] = dd;
			addr++;
		}
	break;
	case 1:	//ファイル終了レコード
		return(true);
	case 2:	//セグメント
	case 3:	//スタートレコード
	case 4:	//拡張リニアアドレス
	case 5:	//スタートリニアアドレス
	  // Only data and end-of-file records are accepted; type codes outside 0 to 5, including an
	  // unparseable -1, match no case, and the record is ignored.
	  form1.putmsg("対応していないHEXファイルでした");
	  return(false);
	}
}

// Running out of lines without an end-of-file record still returns true, but with a warning.
form1.putmsg("ファイル終了レコード未確認");

return(true);
}

public bool readhexfile32(string filename, UInt32[] buff )
{
int i, j;
string[] ss;
// addr_ext holds the upper address bits from the latest type 4 record and applies to every data
// record after it.
UInt32 addr = 0, addr_ext = 0, addr_last = 0;

for(i=0; i!= buff.Length; i++)
 buff[i] = 0x00ffffff;

try
{
 ss = System.IO.File.ReadAllLines( filename );
}catch
{
	form1.putmsg("ファイルが開けなかった");
	return(false);
}


for(i=0; i!=ss.Length; i++)
{
	if(ss[i].Length == 0 || ss[i][0] != ':')continue;

	j = 1;
	int bytenum;		//バイトサイズ
	int sum;
	int r;

	sum = 0;
	bytenum = chartobyte(ss[i].Substring(j,2));

	while(bytenum * 2 + 10 >= j)
	{
		r = chartobyte( ss[i].Substring(j,2) );
		if(r == -1)
		{
			sum=1;
			break;
		}
		sum += r;
		j += 2;
	}

	if((sum & 0xff) != 0)
	{
		form1.putmsg("チェックサムエラー");
		return(false);
	}

	addr_last = (UInt32)(chartobyte(ss[i].Substring(3,2))<<8);
	addr_last += (UInt32)chartobyte(ss[i].Substring(5,2));

	// Dividing the byte address by four gives the word index; for example, extended 0x0001 with
	// offset 0x0100 gives 0x10100 / 4 = 0x4040.
	addr = (addr_ext + addr_last)/4;

	UInt32 dd;
	switch(chartobyte(ss[i].Substring(7,2)))
	{
	case 0:	//通常レコード
		// Each group of four data bytes forms one word, least significant byte first.
		for(j=9; j<bytenum*2+2; )
		{
			dd = (UInt32)chartobyte( ss[i].Substring(j,2) );j+=2;
			dd += (UInt32)(chartobyte( ss[i].Substring(j,2) )<<8);j += 2;
			dd += (UInt32)(chartobyte( ss[i].Substring(j,2) )<<16);j += 2;
			dd += (UInt32)(chartobyte( ss[i].Substring(j,2) )<<24);j += 2;
			buff[addr] = dd;
			addr++;
		}
	break;
	case 1:	//ファイル終了レコード
		return(true);
	case 4:	//拡張リニアアドレス
		addr_ext = (UInt32)(chartobyte(ss[i].Substring(9,2))<<24);
		addr_ext += (UInt32)(chartobyte(ss[i].Substring(11,2))<<16);
	break;
	case 2:	//セグメント
	case 3:	//スタートレコード
	case 5:	//スタートリニアアドレス
	  form1.putmsg("対応していないHEXファイルでした");
	  return(false);
	}
}

form1.putmsg("ファイル終了レコード未確認");

return(true);
}

/*
*  ２文字のバイト列を１6進数として数値にする。
*/
public int chartobyte( string str )
{
 // Returns 0 to 255 for two hex digits and -1 for anything TryParse rejects.
 int r;

if(int.TryParse(str, 
                System.Globalization.NumberStyles.HexNumber, 
                System.Globalization.CultureInfo.InvariantCulture, 
                out r))
 return r;
else
 return -1;
}

/*
*  24Fのメモリーを読み込む
*/
public bool pic24readmemory(UInt32 address, UInt32 size, UInt32[] buff)
{
UInt32 p=0,j;

//for reset
sixserialexe(0x040200);
sixserialexe(0x000000);

//Step 1 Initialize the TBLPAG register
sixserialexe(0x200000 + ((address&0xff0000)>>12));
sixserialexe(0x880190);
//Step 2 Initialize the Source Address Pointer
sixserialexe(0x200006 + ((address&0xffff)<<4));
sixserialexe(0x207847);

sixserialexe(0x000000);
//Step 3: Repeat the next 4 steps until all data is read.
while(true)
{
	// Reads two words per REGOUT, or one when only one remains; size 5 takes passes of 2, 2 and 1.
	j = size - p;
	if(j>1)j=2;

	pic24regout( p, j, buff );	//データを読む

	p+=j;

	if(p>size-1)break;

	form1.addmsg(".");
}


sixserialexe(0x040200);
sixserialexe(0x000000);

form1.putmsg("");

return(true);
}

/*
*  24Fのメモリーを書く
*  address : 転送先の途中の128バイト単位にアドレスを丸める
*  offset	: データのオフセット　データを最初から書き込まない場合に使う。
*  size		: データサイズ
*  buff		: データ本体。
*/
public bool pic24writememory( UInt32 address, UInt32 offset, UInt32 size,UInt32[] buff)
{
// After size += offset, p runs up to size-1, while address advances by 2 per word and carries over
// between passes.
UInt32 p=offset, d , c;
UInt32[] latch = new UInt32[32 * 2];	//128バイトごとに書き込むため
int i;

	size += offset;

do
{
	//ラッチレジスタを初期化
	sixserialexe(0x040200);
	sixserialexe(0x000000);

	//NVMCONを設定する
	sixserialexe(0x24001A);
	sixserialexe(0x883B0A);

	//転送領域のデータを初期化
	for(i=0; i!=32*2; i++)
		latch[i] = 0x00ffffff;

	//ラッチに転送するメモリーのアドレスを128の境界に丸める。
	c = address & 0xffff80;

	// Each pass fills one 128-address block of 64 words starting at c. For example, with address
	// 0x100, offset 0 and size 100, the first pass caps addmax at 0x17F and copies 64 words; the
	// second copies the remaining 36, and the loop then ends.
	UInt32 addmax;
	addmax = address + (size-p)*2;

	//128バイトを超えないようにする
	if(addmax > c + 127)addmax = c + 127;

	//転送領域の確保
	while(address < addmax)
	{
		latch[(address-c)/2] = buff[p];
		p++;
		address += 2;
	}




	//メモリの該当アドレスをラッチレジスタに送る

	//表示
	form1.addmsg(string.Format("\r\n0x{0:X6} ", c));

//Step 1
	sixserialexe(0x200000 + ((c&0xff0000)>>12));
	sixserialexe(0x880190);

//Step 2
	sixserialexe(0x200007 + ((c&0xffff)<<4));

	//レジスタに書く
	pic24writelatch(latch);


//Step 3	
	//書き込み開始
	sixserialexe(0xA8E761);
	sixserialexe(0x000000);
	sixserialexe(0x000000);


	//ステータスレジスタを読む
	do
	{
	// Repeats the status read, printing '+', until bit 15 of the returned value clears.
	sixserialexe(0x040200);
	sixserialexe(0x000000);
	sixserialexe(0x803B02);
	sixserialexe(0x883C22);
	sixserialexe(0x000000);

	d   = regoutserialexe();
	sixserialexe(0x000000);

	form1.addmsg("+");
	}while((d & 0x00008000)!=0);

}while(p<=size-1);

sixserialexe(0x040200);
sixserialexe(0x000000);

form1.putmsg("");

return(true);
}


/*
*  コマンドバイト１バイトを送り、ACKを受け取る
*  
*  返り値
*   true : 成功
*   false : 失敗
*/
public bool onebytecmd(byte command)
{
// Succeeds only when the byte read back equals the command; a failed write or read returns false
// first.
byte[] got = new byte[1];

	//受信バッファをクリア
	DiscardInBuffer();

	//送信
	if(putch( command ) == false)
		return(false);

	//タイムアウトあり。応答が来ないかもしれない。
	if( readbyte( got, 1 ) ==  false )
		return(false);

	//コマンドオウム返しをこちらに持ってこれてたら成功
	if( got[0] == command)
		return(true);

	return(false);
}

/*
*  24F用
*/

//接続テスト
public bool test()
{
	return(onebytecmd(0xaa));
}

//ICSPに入る命令
public bool pic24enticsp()
{
	return(onebytecmd(0x30));
}

//ICSP脱出
public bool pic24exiticsp()
{
	return(onebytecmd(0x31));
}



//シリアル実行命令
//命令コード24ビットをPICに送って実行させる
public bool sixserialexe( UInt32 code )
{
// Sends 0x32 followed by the code, high byte first, so 0x883B0A goes out as 0x32, 0x88, 0x3B,
// 0x0A. Success depends only on the echoed 0x32.
byte c=0x32;
bool ret = false;
byte[] got = new byte[1];

	//受信バッファをクリア
	DiscardInBuffer();


	//送信
	putch( c );
	putch( (byte)((code & 0xff0000)>>16) );
	putch( (byte)((code & 0x00ff00)>>8) );
	putch( (byte)((code & 0x0000ff)) );

	//応答。PICが受け取ったコードを返答する
	readbyte( got, 1 );

	if(got[0] == c)ret = true;

	if(ret == false)form1.putmsg("PIC24送信コマンドエラー");

	return(ret);
}

/*
*  パソコンからPICにREGOUTコマンドを送り
*  送り返してきたデータを返す。
*/
public UInt32 regoutserialexe()
{
UInt32 d;
byte[] got = new byte[2];

	//受信バッファをクリア
	DiscardInBuffer();

 	//送信
	putch( 0x33 );
	
	readbyte( got, 2 );

	// The two reply bytes are big-endian, so 0x55 then 0xAA gives 0x55AA.
	d  = ((UInt32)got[0])<<8 & 0xff00;
	d += got[1];

	return(d);
}


/*
*  24FにREGOUTコマンドを送り、２命令分のデータを受け取る
*  受け取ったデータはbuffのoffsetの位置からsize分格納する。
*/
public bool pic24regout( UInt32 offset, UInt32 size, UInt32[] buff)
{
byte[] re = new byte[2 + 2 + 2];

 	//送信
	putch( 0x35 );		// REGOUT

	bool ret = readbyte( re, 2+2+2 );

	if(size != 0)
	{
		// The six bytes pack two 24-bit words: bytes 0–1 and 3 belong to the first word, and bytes
		// 2 and 4–5 to the second.
		buff[offset]   = (((UInt32)re[3])<<16) + (((UInt32)re[0])<<8) + re[1];
	}

	if(size > 1)
	{
		buff[offset+1] = (((UInt32)re[2])<<16) + (((UInt32)re[4])<<8) + re[5];

	}

	return(ret);
}

/*
*  PICにラッチレジスタへの書き込みを指示する。
*  buffから64ワード分を２ワードずつ送る。
*/
public bool pic24writelatch( UInt32[] buff)
{
byte c=0x34;
byte[] got = new byte[1];
bool ret = false;
int p;
byte d1, d2, d3, d4, d5, d6;

	//処理命令

	putch( c );

	//データを送信する。
	for(p=0; p!=64; p++)
	{
		// Uses the same six-byte layout as pic24regout for buff[p] and buff[p+1]; the extra p++
		// makes 32 passes over the 64 latch words.
		d1 = (byte)((buff[p] & 0xff00)>>8);
		d2 = (byte)((buff[p] & 0xff));

		d3 = (byte)((buff[p+1] & 0xff0000)>>16);
		d4 = (byte)((buff[p]   & 0xff0000)>>16);
		d5 = (byte)((buff[p+1] & 0xff00)>>8);
		d6 = (byte)((buff[p+1] & 0xff));

		putch( d1 );
		putch( d2 );
		putch( d3 );
		putch( d4 );
		putch( d5 );
		putch( d6 );

		p++;

		//処理したことのチェック
		readbyte( got, 1 );
		// A missing echo stops at once and returns false, and the rest of the latch is not sent.
		if( got[0] == c )
			ret = true;
		else
		{
			ret = false;
			break;
		}
		form1.addmsg(".");
	}

	return(ret);
}

/*24F用*/



/*
*  PICと接続できていることを確認する。
*/
public bool pic24checkconnection()
{
	sixserialexe(0x040200);
	sixserialexe(0x000000);

	// 0x255AA2 is 0x200002 plus 0x55AA shifted left 4, so the check passes only if 0x55AA comes
	// back.
	sixserialexe(0x255AA2);
	sixserialexe(0x883C22);
	sixserialexe(0x000000);

	UInt32 d = regoutserialexe();
	sixserialexe(0x000000);

	if(d == 0x55aa)
		return(true);
	else
		return(false);

}



/*
*	チップ全消去
*/
public bool pic24chiperase()
{

	sixserialexe(0x040200);
	sixserialexe(0x000000);

	//NVMCONを設定する
	sixserialexe(0x2404FA);
	sixserialexe(0x883B0A);

	sixserialexe(0x200000);
	sixserialexe(0x880190);

	sixserialexe(0x200000);
	sixserialexe(0xBB0800);
	sixserialexe(0x000000);	//NOP
	sixserialexe(0x000000);	//NOP

	sixserialexe(0xA8E761);	//消去開始
	sixserialexe(0x000000);	//NOP
	sixserialexe(0x000000);	//NOP


//ステータスレジスタを読む
UInt32 d;
while(true)
{
sixserialexe(0x040200);
sixserialexe(0x000000);
sixserialexe(0x803B02);
sixserialexe(0x883C22);
sixserialexe(0x000000);

d   = regoutserialexe();
sixserialexe(0x000000);

// Polls until bit 15 of the value read is clear, printing a dot each time.
if((d & 0x00008000)==0)break;
form1.addmsg(".");
}

form1.putmsg("");

return(true);
}




/*
*
*  pic16用
*
*/

//高電圧プログラミングモードに入る命令
public bool pic16enticsp()
{
	// The PIC16 commands use single bytes 0x01 to 0x0C with the same echo check; 0x31 is shared
	// with pic24exiticsp.
	return(onebytecmd(0x01));
}

//プログラミング脱出
public bool pic16exticsp()
{
	return(onebytecmd(0x31));
}

//コンフィグレーションを積む
public bool pic16loadconfig()
{
	return(onebytecmd(0x02));
}

//プログラムメモリーに１６ビットデータ積む
public bool pic16loadpgm( UInt32 code )
{
byte c=0x03;
bool ret = false;
byte[] got = new byte[1];

	//受信バッファをクリア
	DiscardInBuffer();


	//送信
	putch( c );
	// The 16-bit word follows the command, high byte first; unlike sixserialexe, a mismatch
	// returns false with no message.
	putch( (byte)((code & 0xff00)>>8) );
	putch( (byte)(code & 0x00ff) );

	//応答。PICが受け取ったコードを返答する
	readbyte( got, 1 );

	if(got[0] == c)ret = true;

	return(ret);
}


//プログラムメモリーから１６ビットデータを読む
public UInt32 pic16readpgm()
{
UInt32 code;
byte c=0x04;
byte[] got = new byte[2];

	//受信バッファをクリア
	DiscardInBuffer();


	//送信
	putch( c );
	readbyte( got, 2 );

	code  = ((UInt32)got[0])<<8 & 0xff00;
	code += got[1];

	return(code);
}

//pic16でメモリを読んだ後にカレントアドレスをすすめる
public bool pic16incaddress()
{
	return(onebytecmd(0x05));
}

//消去付きプログラミングサイクルを開始する
public bool pic16beginerase()
{
	return(onebytecmd(0x06));
}

//プログラミングのみのサイクルを開始する
public bool pic16beginprogrammingonly()
{
	return(onebytecmd(0x07));
}

//プログラムメモリを一括消去する
public bool pic16bulkerasepgm()
{
	return(onebytecmd(0x08));
}

//データメモリを一括消去する
public bool pic16bulkerasedat()
{
	return(onebytecmd(0x09));
}

//全て一括消去する
public bool pic16chiperase()
{
	return(onebytecmd(0x0a));
}

//データメモリにデータを積む
public bool pic16loaddat()
{
	return(onebytecmd(0x0b));
}

//データメモリからデータを得る
public UInt32 pic16readdat()
{
UInt32 code;
byte c=0x0c;
byte[] got = new byte[1];

	//受信バッファをクリア
	DiscardInBuffer();


	//送信
	putch( c );
	readbyte( got, 1 );

	// Only one byte is read, so the result is 0 to 255.
	code  = got[0];

	return(code);
}



}
}
