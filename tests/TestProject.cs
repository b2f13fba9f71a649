/*
 * Builds a throwaway RPGVX project under the system temp folder for the tests. It writes a project
 * file, an optional Shift_JIS Game.ini, a System.rvdata and the tileset PNGs. WriteSystem and
 * WriteTileset can rewrite the data files with chosen table entries before a Load. Dispose deletes
 * the whole folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Tests
{
	/// <summary>
	/// 一時フォルダに作る小さな RPGVX プロジェクト（Game.ini, Data/, Graphics/System/）
	/// </summary>
	internal sealed class TestProject : IDisposable
	{
		/// <summary>
		/// A new GUID per instance keeps projects from different tests from sharing a folder.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "vxtt-" + Guid.NewGuid().ToString("N"));

		public string ProjectFile { get { return Path.Combine(Folder, "Game.rvproj"); } }

		public string DataFile(string name) { return Path.Combine(Folder, "Data", name); }

		/// <summary>Game.ini（Shift_JIS）、空の System.rvdata、各タイルセットの PNG を作ります</summary>
		public TestProject(bool withGameIni = true)
		{
			string graphics = Path.Combine(Folder, "Graphics", "System");
			Directory.CreateDirectory(graphics);
			Directory.CreateDirectory(Path.Combine(Folder, "Data"));
			File.WriteAllText(ProjectFile, "RPGVX 1.02");
			// Passing false gives a project with no Game.ini, which Load treats as invalid.
			if (withGameIni)
				File.WriteAllText(Path.Combine(Folder, "Game.ini"),
					"[Game]\r\nRTP=RPGVX\r\nTitle=テストのゲーム\r\n", Encoding.GetEncoding("shift_jis"));
			// Without entries, every value in the passage table is 0.
			WriteSystem(new Dictionary<int, byte>());

			// TileB.png: left half red, right half blue. TileA5.png: green. The rest: small and blank.
			DrawPng(Path.Combine(graphics, "TileB.png"), 512, 512, g => g.FillRectangle(Brushes.Blue, 256, 0, 256, 512), Color.Red);
			DrawPng(Path.Combine(graphics, "TileA5.png"), 256, 512, g => { }, Color.Lime);
			foreach (string name in new[] { "TileA1", "TileA2", "TileA3", "TileA4", "TileC", "TileD", "TileE" })
				DrawPng(Path.Combine(graphics, name + ".png"), 8, 8, g => { }, Color.Transparent);
		}

		static void DrawPng(string path, int width, int height, Action<Graphics> draw, Color fill)
		{
			using (Bitmap image = new Bitmap(width, height))
			{
				using (Graphics g = Graphics.FromImage(image))
				{
					g.Clear(fill);
					draw(g);
				}
				image.Save(path, ImageFormat.Png);
			}
		}

		/// <summary>Marshal 形式の Table（'u' とクラス名以降）。entries はエントリ番号と値</summary>
		static byte[] Table(string classRef, Dictionary<int, byte> entries)
		{
			// The table is built as the class prefix, a fixed header, and then 8192 16-bit entries
			// written little-endian by BinaryWriter. Each entry is the dictionary value at its
			// key, or 0 when the key is absent.
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(Encoding.ASCII.GetBytes("u" + classRef));
			w.Write((byte)2);
			w.Write((short)16404);
			foreach (int n in new[] { 1, 8192, 1, 1, 8192 })
				w.Write(n);
			short[] values = new short[8192];
			// A key outside 0..8191 makes the array assignment throw.
			foreach (KeyValuePair<int, byte> entry in entries)
				values[entry.Key] = entry.Value;
			foreach (short value in values)
				w.Write(value);
			return ms.ToArray();
		}

		static byte[] Concat(params byte[][] parts)
		{
			MemoryStream ms = new MemoryStream();
			foreach (byte[] part in parts)
				ms.Write(part, 0, part.Length);
			return ms.ToArray();
		}

		static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

		/// <summary>RPG::System の Marshal ファイル（@version の後ろに @passages）を書きます</summary>
		public void WriteSystem(Dictionary<int, byte> passages)
		{
			File.WriteAllBytes(DataFile("System.rvdata"), Concat(Ascii("\x04\x08o:\x10RPG::System\x07:\x0d@versioni\x06:\x0e@passages"),
				Table(":\x0aTable", passages)));
		}

		/// <summary>RPG::Tileset の Marshal ファイル（@passages, @terrain_tags, @version）を書きます</summary>
		public void WriteTileset(Dictionary<int, byte> passages, Dictionary<int, byte> tags)
		{
			// The file holds a passage table, a terrain tag table and a version value, in that
			// order.
			File.WriteAllBytes(DataFile("TilesetEx.rvdata"), Concat(Ascii("\x04\x08o:\x11RPG::Tileset\x08:\x0e@passages"),
				Table(":\x0aTable", passages), Ascii(":\x12@terrain_tags"), Table(";\x07", tags), Ascii(":\x0d@versioni\x06")));
		}

		public void Dispose()
		{
			// The recursive delete also removes files the tests created, such as saved data or
			// leftover temporary files.
			Directory.Delete(Folder, true);
		}
	}
}
