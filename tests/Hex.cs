// テストが書くIntel HEXファイルのレコード
static class Hex
{
	/// <summary>
	/// Builds count, address high and low, type, data, then a checksum that negates the byte sum;
	/// for example, Line(0, 1) gives ":00000001FF".
	/// </summary>
	public static string Line(int address, int type, params byte[] data)
	{
		byte[] record = new byte[data.Length + 5];
		record[0] = (byte)data.Length;
		record[1] = (byte)(address >> 8);
		record[2] = (byte)address;
		record[3] = (byte)type;
		data.CopyTo(record, 4);
		int sum = 0;
		for (int i = 0; i < record.Length - 1; i++)
			sum -= record[i];
		record[record.Length - 1] = (byte)sum;
		return ":" + System.BitConverter.ToString(record).Replace("-", "");
	}

	// 各ワードを下位バイトから size バイトずつ
	public static byte[] Words(int size, params uint[] words)
	{
		byte[] data = new byte[words.Length * size];
		for (int i = 0; i < data.Length; i++)
			data[i] = (byte)(words[i / size] >> (i % size * 8));
		return data;
	}
}
