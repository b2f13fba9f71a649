using System.IO;
using System.Text;
using System;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool
{
	/// <summary>
	/// Marshal の データ操作系メソッドをまとめたクラス
	/// </summary>
	sealed internal class Marshal
	{
		/// <summary>Marshal のバージョンデータ</summary>
		public const string MarshalVersion = "\x04\x08";

		/// <summary>RPG::Tileset のヘッダーデータ</summary>
		public const string TilesetHeader = "\x04\x08" + "o:\x11RPG::Tileset";
		/// <summary>RPG::System のヘッダーデータ</summary>
		public const string SystemHeader  = "\x04\x08" + "o:\x10RPG::System";

		/// <summary>RPG::Tileset の識別シンボル</summary>
		public const string RPG_Tileset = "RPG::Tileset";

		/// <summary>RPG::Tileset の インスタンス変数の数</summary>
		public const byte RPG_Tileset_InstanceVariables = 8;

		/// <summary>Table オブジェクトの 識別シンボル</summary>
		public const string Table = "Table";
		/// <summary>Table オブジェクトのサイズ</summary>
		public const int TableSize = 8192;

		/// <summary>@passages の識別シンボル </summary>
		public const string PassageName = "@passages";
		/// <summary>@terrain_tags の識別シンボル </summary>
		public const string TerrainTagName = "@terrain_tags";

		/// <summary>@version の識別シンボル</summary>
		public const string VersionName = "@version";

		/// <summary>
		/// RPG::Tileset のヘッダーデータをチェック
		/// </summary>
		/// <param name="fs">対象の FileStream</param>
		/// <returns>ヘッダーデータが正しいなら true</returns>
		public static bool CheckTilesetHeader(FileStream fs)
		{
			//ヘッダーのバイト数
			int len = TilesetHeader.Length;
			//ヘッダーデータ（バイト配列）
			byte[] buf = new byte[len];

			//ヘッダーデータの読み込みを試みる
			int result = fs.Read(buf, 0, len);

			//ヘッダーデータを文字列に変換して正しいかを調べる
			if (result == -1 || !TilesetHeader.Equals(Encoding.ASCII.GetString(buf)))
				return false;

			//識別子があるかどうかを調べる
			result = fs.ReadByte();

			// The byte after the 17-byte header must equal 8. The \x11 inside the header is the
			// 12-character class name plus 5.
			if (result == -1 || result != RPG_Tileset_InstanceVariables)
				return false;

			return true;
		}

		/// <summary>
		/// RPG::System のヘッダーデータをチェック
		/// </summary>
		/// <param name="fs">対象の FileStream</param>
		/// <returns>ヘッダーデータが正しいなら true</returns>
		public static bool CheckSystemHeader(FileStream fs)
		{
			//ヘッダーのバイト数
			int len = SystemHeader.Length;
			//ヘッダーデータ
			byte[] buf = new byte[len];

			//ヘッダーデータの読み込みを試みる
			int result = fs.Read(buf, 0, len);

			//ヘッダーデータを文字列に変換して正しいかを調べる
			if (result == -1 || !SystemHeader.Equals(Encoding.ASCII.GetString(buf)))
				return false;

			// The byte after the 16-byte System header is consumed without being checked.
			fs.ReadByte();

			return true;
		}

		
		/**
		 * Dump 系メソッド
		 */
		#region Dumpメソッド

		/// <summary>
		/// Char オブジェクトを書き出す
		/// </summary>
		/// <param name="fs">書き出し先の FileStream</param>
		/// <param name="c">書き出す文字</param>
		public static void DumpChar(FileStream fs, char c)
		{
			fs.WriteByte(Convert.ToByte(c));
		}

		/// <summary>
		///　シンボルオブジェクトを 書き出す
		/// </summary>
		/// <param name="fs">書き出し先の FileStream</param>
		/// <param name="str">書き出すシンボル名</param>
		public static void DumpSymbol(FileStream fs, string str)
		{
			//文字列の長さ
			byte length = Convert.ToByte(str.Length + 5);

			// The length follows the ':' marker in Fixnum short form, so "@passages" (9
			// characters) gets the length byte 14. Convert.ToByte throws for names over 250
			// characters.
			DumpChar(fs, ':');
			fs.WriteByte(length);

			//シンボル名を 書き出す
			fs.Write(Encoding.ASCII.GetBytes(str), 0, Encoding.ASCII.GetByteCount(str));
		}

		/// <summary>
		/// Short（2バイト）整数値を 書き出す
		/// </summary>
		/// <param name="fs">書き出し先の FileStream</param>
		/// <param name="n">書き出す Short 整数値</param>
		public static void DumpShortWithLength(FileStream fs, short n)
		{
			// A length byte of 2 comes before the two little-endian bytes, so 0x1234 is written as
			// 02 34 12.
			fs.WriteByte(2);

			for (int i = 0; i < 2; i++)
			{
				byte c = (byte)(n & 0xff);

				fs.WriteByte(c);

				n >>= 8;
			}
		}

		/// <summary>
		/// 2バイトの整数値を 書き出す
		/// </summary>
		/// <param name="fs">書き出し先の FileStream</param>
		/// <param name="n">書き出す整数値</param>
		public static void DumpShort(FileStream fs, short n)
		{
			for (int i = 0; i < 2; i++)
			{
				byte c = (byte)(n & 0xff);

				fs.WriteByte(c);

				n >>= 8;
			}
		}

		/// <summary>
		/// 4バイトの整数値を 書き出す
		/// </summary>
		/// <param name="fs">書き出し先の FileStream</param>
		/// <param name="n">書き出す整数値</param>
		public static void DumpInt(FileStream fs, int n)
		{
			// Four little-endian bytes with no length prefix. 8192 is written as 00 20 00 00.
			for (int i = 0; i < 4; i++)
			{
				byte c = (byte)(n & 0xff);

				fs.WriteByte(c);

				n >>= 8;
			}
		}

		/// <summary>
		/// Fixnum の整数値を 書き出す
		/// </summary>
		/// <param name="fs">書き出し先の FileStream</param>
		/// <param name="n">書き出す Fixnum の整数値</param>
		public static void DumpFixnum(FileStream fs, int n)
		{
			//識別子
			DumpChar(fs, 'i');

			// Only values from -123 to 122 fit the one-byte form.
			if (-124 < n && n < 123)
			{
				// The short form stores 0 as 0, positive n as n+5 and negative n as n-5, so 3
				// becomes 8 and -3 becomes 0xF8. Bytes 1 to 4 are never produced here.
				byte c = (byte)((n < 0) ? n - 5 : ((n > 0) ? n + 5 : 0));

				fs.WriteByte(c);
			}
			else
			{
				//下位バイトから、残りが 0（負なら -1）になるまでのバイト数と値
				byte[] buf = new byte[4];
				int len = 0;
				do
				{
					buf[len++] = (byte)(n & 0xff);
					n >>= 8;
				} while (n != 0 && n != -1);

				// The long form writes the byte count, negated for negative values, then the low
				// bytes. 300 becomes 02 2C 01 and -200 becomes FF 38.
				fs.WriteByte((byte)((n < 0) ? -len : len));
				fs.Write(buf, 0, len);
			}
		}

		#endregion

		/**
		 * Load 系メソッド
		 */
		#region Loadメソッド

		/// <summary>
		/// Char オブジェクトを 読み込む
		/// </summary>
		/// <param name="fs">読み込み元の FileStream</param>
		/// <returns>読み込んだ Char オブジェクト</returns>
		public static char LoadChar(FileStream fs)
		{
			// ReadByte returns -1 at end of stream, and Convert.ToChar rejects that with an
			// OverflowException.
			return Convert.ToChar(fs.ReadByte());
		}

		/// <summary>
		/// シンボルオブジェクトを 読み込む
		/// </summary>
		/// <param name="fs">読み込み元の FileStream</param>
		/// <returns>読み込んだシンボル名</returns>
		public static string LoadSymbol(FileStream fs)
		{
			// The stream must already be past the ':' marker, because the first byte read is the
			// length.
			int len = LoadFixnum(fs);

			//ファイルからシンボル名を読み込む
			byte[] symbol = new byte[len];
			fs.Read(symbol, 0, len);

			return Encoding.ASCII.GetString(symbol, 0, len);
		}

		/// <summary>
		/// Fixnum の整数値を 読み込む
		/// </summary>
		/// <param name="fs">読み込み元の FileStream</param>
		/// <returns>読み込んだ整数値</returns>
		public static int LoadFixnum(FileStream fs)
		{
			int n = fs.ReadByte();

			if (n == 0 || Math.Abs(n) < 5)
				return 0;

			// Only the one-byte form is decoded. A byte of 5 or more gives the byte minus 5, so 14
			// gives 9. Bytes 1 to 4 and end of stream (-1) give 0.
			return ((n < 0) ? (n + 5) : ((n > 0) ? (n - 5) : 0));
		}

		#endregion
	}
}
