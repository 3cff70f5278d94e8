/*
 * Reads little-endian integers of one to four bytes and fixed-length strings from a byte array at
 * a given offset. Every read checks bounds first and throws an Exception with message "OverFlow"
 * if the value would run past the end. Strings are decoded one of three ways: one char per byte,
 * UTF-8, or code page 949 through a single encoding built when the class is first used. No read
 * position is kept, so callers pass and advance the offset themselves.
 */
using System;
using System.Text;

namespace MapData
{
	internal static class ByteReader
	{
		private static readonly Encoding koreanEncoding = ByteReader.CreateKoreanEncoding();

		/// <summary>
		/// Code page 949 is only available on some runtimes after the code-pages provider is
		/// registered. Any failure to register is swallowed, so a missing encoding only shows up
		/// when GetEncoding throws during static initialisation.
		/// </summary>
		private static Encoding CreateKoreanEncoding()
		{
			Encoding text;
			try
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			}
			catch
			{
			}
			text = Encoding.GetEncoding(949);
			return text;
		}

		public static byte ReadByte(byte[] data, uint offset)
		{
			// The comparison is done in long so that on an empty array Length - 1 is -1 instead of
			// wrapping to a large value, and every offset is rejected.
			if ((long)offset > (long)data.Length - 1L)
			{
				throw new Exception("OverFlow");
			}
			return data[(int)offset];
		}

		public static uint ReadUnsignedByte(byte[] data, uint offset)
		{
			if ((long)offset > (long)data.Length - 1L)
			{
				throw new Exception("OverFlow");
			}
			return (uint)data[(int)offset];
		}

		public static uint ReadUInt16(byte[] data, uint offset)
		{
			if ((long)offset > (long)data.Length - 2L)
			{
				throw new Exception("OverFlow");
			}
			// The low byte comes first: bytes 0x34, 0x12 give 0x1234.
			return (uint)((int)((uint)data[(int)offset + 1] << 8) + (int)data[(int)offset]);
		}

		public static uint ReadUInt32(byte[] data, uint offset)
		{
			if ((long)offset > (long)data.Length - 4L)
			{
				throw new Exception("OverFlow");
			}
			return (uint)((int)((uint)data[(int)offset + 3] << 24) + ((int)data[(int)offset + 2] << 16) + ((int)data[(int)offset + 1] << 8) + (int)data[(int)offset]);
		}

		public static int ReadInt32(byte[] data, uint offset)
		{
			if ((long)offset > (long)data.Length - 4L)
			{
				throw new Exception("OverFlow");
			}
			// A top byte of 0x80 or more makes the result negative. For example, FF FF FF FF gives
			// -1 here, while ReadUInt32 returns 4294967295 for the same bytes.
			return ((int)data[(int)offset + 3] << 24) + ((int)data[(int)offset + 2] << 16) + ((int)data[(int)offset + 1] << 8) + (int)data[(int)offset];
		}

		public static uint ReadUInt24(byte[] data, uint offset)
		{
			if ((long)offset > (long)data.Length - 3L)
			{
				throw new Exception("OverFlow");
			}
			return (uint)(((int)data[(int)offset + 2] << 16) + ((int)data[(int)offset + 1] << 8) + (int)data[(int)offset]);
		}

		public static string ReadCharString(byte[] data, uint offset, uint length)
		{
			string text;
			// A zero length returns an empty string before the bounds check, so any offset is
			// accepted in that case.
			if (length == 0U)
			{
				text = "";
				return text;
			}
			if ((long)offset > (long)data.Length - (long)length)
			{
				throw new Exception("OverFlow");
			}
			char[] array = new char[length];
			for (int i = 0; i < (int)length; i++)
			{
				// Each byte becomes the char with the same value, so 0xE9 gives U+00E9 and no
				// multi-byte sequence is decoded.
				array[i] = (char)data[(int)offset + i];
			}
			text = new string(array);
			return text;
		}

		public static string ReadUtf8String(byte[] data, uint offset, uint length)
		{
			string text;
			if (length == 0U)
			{
				text = "";
				return text;
			}
			if ((long)offset > (long)data.Length - (long)length)
			{
				throw new Exception("OverFlow");
			}
			text = Encoding.UTF8.GetString(data, (int)offset, (int)length);
			return text;
		}

		public static string ReadKoreanString(byte[] data, uint offset, uint length)
		{
			string text;
			if (length == 0U)
			{
				text = "";
				return text;
			}
			if ((long)offset > (long)data.Length - (long)length)
			{
				throw new Exception("OverFlow");
			}
			text = ByteReader.koreanEncoding.GetString(data, (int)offset, (int)length);
			return text;
		}
	}
}
