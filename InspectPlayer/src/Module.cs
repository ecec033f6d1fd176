/*
 * Holds a 71-byte table that the static constructor inflates with Deflate into Data. Execute
 * returns a UTF-8 string cut from the inflated bytes. Its start index is the given offset plus a
 * hash of the calling method's name, so the result depends on which method calls it. AdminTool
 * calls it once, to get the id for its Harmony instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;
using System.Reflection.Emit;
using System.Reflection;
using ExtendedItemDataFramework;
using System.Linq;

internal class Module
{
	/// <summary>
	/// Holds the raw table first, then the inflated bytes that Execute reads.
	/// </summary>
	public static byte[] Data;
	public static int Slot00;
	public static int Slot01;
	public static int Slot02;
	public static int Slot03;
	public static int Slot04;
	public static int Slot05;
	public static int Slot06;
	public static int Slot07;
	public static int Slot08;
	public static int Slot09;
	public static int Slot10;
	public static int Slot11;
	public static int Slot12;
	public static int Slot13;
	public static int Slot14;
	public static int Slot15;
	public static int Slot16;
	public static int Slot17;
	public static int Slot18;
	public static int Slot19;
	public static int Slot20;
	public static int Slot21;
	public static int Slot22;
	public static int Slot23;
	public static int Slot24;
	public static int Slot25;
	public static int Slot26;
	/// <summary>
	/// Runs before the first use of Module, so Data is already inflated when Execute runs.
	/// </summary>
	static Module()
	{
		Load(71);
	}
	public static string Execute(string unused, int offset, int length)
	{
		// Frame 1 is the direct caller of Execute, and its method name feeds the hash.
		StackTrace stackTrace = new StackTrace();
		byte[] bytes = Encoding.Default.GetBytes(stackTrace.GetFrame(1).GetMethod().Name);
		// Each name byte is XORed into the value, which is then multiplied; int arithmetic wraps
		// on overflow. Two shift-and-mix steps follow.
		int num = -2128831035;
		for (int i = 0; i < bytes.Length; i++)
		{
			num = (num ^ bytes[i]) * 16777619;
		}
		num = num + (num << 13);
		num ^= num >> 7;
		List<byte> list = new List<byte>();
		// The adjusted offset and the following length bytes must fall inside Data, or the indexer
		// throws.
		offset = offset + num;
		for (int j = 0; j < length; j++)
		{
			list.Add(Data[offset + j]);
		}
		return Encoding.UTF8.GetString(list.ToArray());
	}
	public static void Load(int size)
	{
		Data = new byte[size];
		Data[70] = 1;
		Data[69] = 221;
		Data[68] = 188;
		Data[67] = 139;
		Data[66] = 83;
		Data[65] = 43;
		Data[64] = 18;
		Data[63] = 114;
		Data[62] = 2;
		Data[61] = 133;
		Data[60] = 66;
		Data[59] = 244;
		Data[58] = 144;
		Data[57] = 20;
		Data[56] = 75;
		Data[55] = 147;
		Data[54] = 82;
		Data[53] = 11;
		Data[52] = 138;
		Data[51] = 243;
		Data[50] = 60;
		Data[49] = 93;
		Data[48] = 253;
		Data[47] = 125;
		Data[46] = 221;
		Data[45] = 188;
		Data[44] = 75;
		Data[43] = 139;
		Data[42] = 50;
		Data[41] = 125;
		Data[40] = 115;
		Data[39] = 82;
		Data[38] = 75;
		Data[37] = 60;
		Data[36] = 83;
		Data[35] = 82;
		Data[34] = 203;
		Data[33] = 51;
		Data[32] = 83;
		Data[31] = 147;
		Data[30] = 82;
		Data[29] = 131;
		Data[28] = 242;
		Data[27] = 6;
		Data[26] = 32;
		Data[25] = 99;
		Data[24] = 98;
		Data[23] = 2;
		Data[22] = 54;
		Data[21] = 32;
		Data[20] = 67;
		Data[19] = 106;
		Data[18] = 157;
		Data[17] = 90;
		Data[16] = 131;
		Data[15] = 106;
		Data[14] = 144;
		Data[13] = 255;
		Data[12] = 127;
		Data[11] = 31;
		Data[10] = 103;
		Data[9] = 79;
		Data[8] = 0;
		Data[7] = 215;
		Data[6] = 16;
		Data[5] = 255;
		Data[4] = 63;
		Data[3] = 2;
		Data[2] = 1;
		Data[1] = 209;
		Data[0] = 211;
		// Decompressed output is read in 256-byte chunks. A full chunk is kept as is and a new
		// buffer is allocated; a shorter read is copied into an exact-size array.
		byte[] array = new byte[256];
		global::System.Collections.Generic.List<byte[]> list = new global::System.Collections.Generic.List<byte[]>();
		int num = 0;
		int num2 = 0;
		MemoryStream stream = new MemoryStream(Data);
		DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress);
		while ((num = deflateStream.Read(array, 0, 256)) > 0)
		{
			if (num == 256)
			{
				list.Add(array);
				array = new byte[256];
			}
			else
			{
				byte[] array2 = new byte[num];
				Array.Copy(array, 0, array2, 0, num);
				list.Add(array2);
			}
			num2 += num;
		}
		// The chunks are concatenated in order; for example, reads of 256, 256 and 88 give one
		// 600-byte array.
		byte[] array3 = new byte[num2];
		num = 0;
		global::System.Collections.Generic.List<byte[]>.Enumerator enumerator = list.GetEnumerator();
		while (enumerator.MoveNext())
		{
			byte[] current = enumerator.Current;
			Array.Copy(current, 0, array3, num, current.Length);
			num = num + current.Length;
		}
		Data = array3;
	}
}
