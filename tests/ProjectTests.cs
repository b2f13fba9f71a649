/*
 * Exercises project loading and saving and the Settings round trip against throwaway projects on
 * disk. The tests also check the save's temporary file handling, including a full disk, and the
 * Marshal fixnum writer. Because CurrentProject and Settings are static, each test sets
 * ProjectPath and calls Load itself, and the test runner may not run the tests in parallel.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data;
using Xunit;

// CurrentProject and Settings are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Tests
{
	public class ProjectTests
	{
		static TileInfo Tile(TilesetKind kind, int index)
		{
			return CurrentProject.TilesetInfo[kind].TileInfos[index];
		}

		[Fact]
		public void LoadReadsGameIniTablesAndImages()
		{
			using (TestProject project = new TestProject())
			{
				// Entries: B tile 5 at 5, C tile 3 at 0x103, A tile 128 + k at 0x600 + k, A autotile k at 0x800 + k * 48.
				project.WriteTileset(new Dictionary<int, byte> { { 5, 0x09 }, { 0x602, 0x20 } },
					new Dictionary<int, byte> { { 0x103, 4 }, { 0x830, 6 }, { 0x601, 2 } });
				project.WriteSystem(new Dictionary<int, byte> { { 0x207, 0x11 }, { 0x601, 0x01 } });

				// Load reads from ProjectPath, so the path has to be set before every Load.
				CurrentProject.ProjectPath = project.ProjectFile;
				CurrentProject.Load();

				Assert.True(CurrentProject.IsValid());
				Assert.Equal("テストのゲーム", CurrentProject.Title);
				Assert.Equal("RPGVX", CurrentProject.RTPName);
				Assert.Equal(PassageFlags.Down | PassageFlags.Up, Tile(TilesetKind.B, 5).Passage);
				Assert.Equal(PassageFlags.Wall, Tile(TilesetKind.A, 130).Passage);
				Assert.Equal(4, Tile(TilesetKind.C, 3).TerrainTag);
				Assert.Equal(6, Tile(TilesetKind.A, 1).TerrainTag);
				Assert.Equal(2, Tile(TilesetKind.A, 129).TerrainTag);
				Assert.Equal(SystemPassageFlags.BlockCharacter | SystemPassageFlags.Overlay, Tile(TilesetKind.D, 7).SystemPassage);
				Assert.Equal(SystemPassageFlags.BlockCharacter, Tile(TilesetKind.A, 129).SystemPassage);

				Bitmap b = (Bitmap)CurrentProject.TilesetImage[TilesetKind.B];
				Assert.Equal(Color.Red.ToArgb(), b.GetPixel(10, 10).ToArgb());
				Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(10, 600).ToArgb());
				Bitmap a = (Bitmap)CurrentProject.TilesetImage[TilesetKind.A];
				Assert.Equal(Color.Lime.ToArgb(), a.GetPixel(10, 520).ToArgb());
				Assert.Equal(5, CurrentProject.TilesetImage.Count);
			}
		}

		[Fact]
		public void LoadWithoutGameIniLeavesNoProjectOpen()
		{
			using (TestProject project = new TestProject(false))
			{
				CurrentProject.ProjectPath = project.ProjectFile;
				CurrentProject.Load();

				Assert.False(CurrentProject.IsValid());
				Assert.Empty(CurrentProject.TilesetImage);
			}
		}

		[Fact]
		public void SaveThenLoadKeepsPassagesAndTags()
		{
			using (TestProject project = new TestProject())
			{
				CurrentProject.ProjectPath = project.ProjectFile;
				CurrentProject.Load();
				// TestProject writes no TilesetEx.rvdata, so after this first load the tiles start
				// with the None flag.
				Assert.Equal(PassageFlags.None, Tile(TilesetKind.E, 9).Passage);

				TilesetKind[] kinds = { TilesetKind.A, TilesetKind.B, TilesetKind.C, TilesetKind.D, TilesetKind.E };
				for (int i = 0; i < kinds.Length; i++)
				{
					// Each kind gets its own tile index and tag value, so data saved under the
					// wrong kind would fail the checks after reloading.
					Tile(kinds[i], 200 + i).Passage = PassageFlags.Left | PassageFlags.Right;
					Tile(kinds[i], 200 + i).TerrainTag = i + 1;
				}
				// Tags on the last autotile index and on a low autotile are saved too. Tile 6 is
				// checked below to stay at 0 as an untouched neighbour.
				Tile(TilesetKind.A, 127).TerrainTag = 7;
				Tile(TilesetKind.A, 5).TerrainTag = 3;

				Assert.True(CurrentProject.Save());
				// A successful save leaves no temporary file behind.
				Assert.False(File.Exists(project.DataFile("TilesetEx.$$$")));
				CurrentProject.Load();

				for (int i = 0; i < kinds.Length; i++)
				{
					Assert.Equal(PassageFlags.Left | PassageFlags.Right, Tile(kinds[i], 200 + i).Passage);
					Assert.Equal(i + 1, Tile(kinds[i], 200 + i).TerrainTag);
				}
				Assert.Equal(7, Tile(TilesetKind.A, 127).TerrainTag);
				Assert.Equal(3, Tile(TilesetKind.A, 5).TerrainTag);
				Assert.Equal(0, Tile(TilesetKind.A, 6).TerrainTag);
				Assert.Equal(PassageFlags.None, Tile(TilesetKind.E, 9).Passage);
			}
		}

		[Fact]
		public void SaveWithLeftoverTempFileFailsAndKeepsTheSavedFile()
		{
			using (TestProject project = new TestProject())
			{
				CurrentProject.ProjectPath = project.ProjectFile;
				CurrentProject.Load();
				Assert.True(CurrentProject.Save());
				byte[] saved = File.ReadAllBytes(project.DataFile("TilesetEx.rvdata"));

				Tile(TilesetKind.B, 0).TerrainTag = 5;
				// An empty temporary file left in place makes the next Save fail, and the existing
				// TilesetEx.rvdata must stay byte for byte as it was.
				File.WriteAllText(project.DataFile("TilesetEx.$$$"), "");

				Assert.False(CurrentProject.Save());
				Assert.Equal(saved, File.ReadAllBytes(project.DataFile("TilesetEx.rvdata")));
			}
		}

		static void Run(string command, string arguments)
		{
			// UseShellExecute = false runs the command directly, so its ExitCode can be read. A
			// non-zero exit, for example mount without enough rights, fails the test.
			using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}

		[Fact]
		public void SaveOnFullDiskLeavesNoTempFileThatStopsTheNextSave()
		{
			using (TestProject project = new TestProject())
			{
				CurrentProject.ProjectPath = project.ProjectFile;
				CurrentProject.Load();

				// Data/ on a 128 KiB tmpfs (mount needs root) with 8 KiB left: the temp file does not fit.
				string data = Path.Combine(project.Folder, "Data");
				Run("mount", "-t tmpfs -o size=128k tmpfs " + data);
				try
				{
					// 120 KiB of filler in the 128 KiB file system leaves 8 KiB free.
					File.WriteAllBytes(project.DataFile("filler"), new byte[120 * 1024]);
					Assert.False(CurrentProject.Save());
					// The second Save only succeeds if the failed one removed its partial
					// temporary file, which would otherwise block the save as in the leftover-file
					// test.
					File.Delete(project.DataFile("filler"));
					Assert.True(CurrentProject.Save());
				}
				finally
				{
					Run("umount", data);
				}
			}
		}

		[Fact]
		public void DumpFixnumWritesLengthAndBytesOutsideOneByteRange()
		{
			// GetTempFileName creates an empty file, and FileMode.Create then truncates it, so the
			// bytes read back are only the three dumps.
			string path = Path.GetTempFileName();
			try
			{
				using (FileStream fs = new FileStream(path, FileMode.Create))
				{
					Marshal.DumpFixnum(fs, 123);
					Marshal.DumpFixnum(fs, 300);
					Marshal.DumpFixnum(fs, -124);
				}
				// Ruby: Marshal.dump(123), (300), (-124) less the version bytes.
				Assert.Equal(new byte[] { 0x69, 0x01, 0x7b, 0x69, 0x02, 0x2c, 0x01, 0x69, 0xff, 0x84 }, File.ReadAllBytes(path));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void SettingsSaveThenLoadKeepsValues()
		{
			// The second Initialize resets every value, so the assertions can only pass if Load
			// read the values back from the saved file.
			Settings.Initialize();
			Settings.BackgroundHatchStyle = HatchStyle.Cross;
			Settings.BackgroundHatchColor = Color.FromArgb(255, 200, 101, 50);
			Settings.OpenedProject = "/projects/Game.rvproj";
			Settings.MainFormBounds = new Rectangle(10, 20, 300, 400);
			Settings.MainFormState = FormWindowState.Maximized;
			Settings.Save();

			Settings.Initialize();
			Settings.Load();

			Assert.Equal(HatchStyle.Cross, Settings.BackgroundHatchStyle);
			Assert.Equal(Color.FromArgb(255, 200, 101, 50).ToArgb(), Settings.BackgroundHatchColor.ToArgb());
			Assert.Equal("/projects/Game.rvproj", Settings.OpenedProject);
			Assert.Equal(new Rectangle(10, 20, 300, 400), Settings.MainFormBounds);
			Assert.Equal(FormWindowState.Maximized, Settings.MainFormState);
		}
	}
}
