using System;
using System.IO;
using System.Text;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool
{
	/// <summary>
	/// INI ファイルを読み込むクラス
	/// </summary>
	sealed internal class IniFile
	{
		/// <summary>INI ファイルの文字コード（RPGVX のエディタは Shift_JIS で書き出す）</summary>
		public const string EncodingName = "shift_jis";

		/// <summary>
		/// INI ファイルから指定したセクションのキーの値を読み込む
		/// </summary>
		/// <param name="section">セクション名</param>
		/// <param name="key">キー名</param>
		/// <param name="path">INI ファイルのパス</param>
		/// <returns>キーの値。見つからなければ空文字列</returns>
		public static string Read(string section, string key, string path)
		{
			//現在のセクション名
			string current = null;

			foreach (string line in File.ReadAllLines(path, Encoding.GetEncoding(EncodingName)))
			{
				string text = line.Trim();

				if (text.StartsWith("[") && text.EndsWith("]"))
				{
					current = text.Substring(1, text.Length - 2).Trim();
					continue;
				}

				//セクション名・キー名は大文字小文字を区別しない
				int index = text.IndexOf('=');
				if (index > 0 && String.Compare(current, section, true) == 0
					&& String.Compare(text.Substring(0, index).Trim(), key, true) == 0)
					return text.Substring(index + 1).Trim();
			}

			return "";
		}
	}
}
