/*
 * Drives MainForm without a mouse. Each test builds a TestProject, opens it through the form and
 * calls the click handler directly. It then checks the menu state and the title, and checks the
 * tile values after reloading the saved project.
 */
using System.Windows.Forms;
using TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data;
using TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Forms;
using Xunit;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Tests
{
	public class MainFormTests
	{
		/// <summary>Main と同じ順で準備して、メインウィンドウを開きます</summary>
		static MainForm StartForm()
		{
			SystemData.Icon.InitializeTransMatrix();
			CurrentProject.Initialize();
			MainForm form = new MainForm();
			form.Show();
			return form;
		}

		/// <summary>メインウィンドウでプロジェクトを開き、タイルセットを選びます</summary>
		static MainForm StartEditing(TestProject project, TilesetKind kind)
		{
			MainForm form = StartForm();
			form.OpenProject(project.ProjectFile);
			form.Kind = kind;
			return form;
		}

		static void Click(MainForm form, int x, int y, MouseButtons button)
		{
			// This calls the handler directly with a null sender and a click count of 1. It skips
			// the PictureBox, so it works without real mouse input.
			form.ViewMouseClick(null, new MouseEventArgs(button, 1, x, y, 0));
		}

		static TileInfo ReloadedTile(TilesetKind kind, int index)
		{
			CurrentProject.Load();
			return CurrentProject.TilesetInfo[kind].TileInfos[index];
		}

		[Fact]
		public void OpensProjectShowingTitleAndRefusesFolderWithoutGameIni()
		{
			using (TestProject project = new TestProject())
			using (TestProject noIni = new TestProject(false))
			using (MainForm form = StartForm())
			{
				Assert.True(form.OpenProject(project.ProjectFile));
				Assert.Equal("テストのゲーム - VXTilesetTool", form.Text);

				Assert.False(form.OpenProject(noIni.ProjectFile));
				Assert.False(CurrentProject.IsValid());
				Assert.Equal("VXTilesetTool", form.Text);
			}
		}

		[Fact]
		public void PassageMenuTogglesFlagsOfClickedTileAndSaves()
		{
			using (TestProject project = new TestProject())
			using (MainForm form = StartEditing(project, TilesetKind.B))
			{

				// Column 1, row 2: tile 17. Items: Up, Down, Left, Right, Wall, None.
				Click(form, 40, 70, MouseButtons.Left);
				// A tile that has never been saved carries only the None flag, so only the last
				// item is checked.
				Assert.True(((ToolStripMenuItem)form.PassageMenu.Items[5]).Checked);
				form.PassageMenu.Items[0].PerformClick();
				Click(form, 40, 70, MouseButtons.Left);
				form.PassageMenu.Items[5].PerformClick();

				Assert.True(CurrentProject.Changed);
				Assert.EndsWith(" * - VXTilesetTool", form.Text);
				Assert.True(form.SaveProject());
				Assert.Equal(PassageFlags.Up, ReloadedTile(TilesetKind.B, 17).Passage);
			}
		}

		[Fact]
		public void ClickOnAutotileInPassageModeChangesNothing()
		{
			using (TestProject project = new TestProject())
			using (MainForm form = StartEditing(project, TilesetKind.A))
			{

				// (5, 5) is tile 0, an autotile of set A. HasPassage is false for it, so no menu
				// opens and nothing is marked changed.
				Click(form, 5, 5, MouseButtons.Left);

				Assert.False(form.PassageMenu.Visible);
				Assert.False(CurrentProject.Changed);
			}
		}

		[Fact]
		public void TerrainTagClicksStayWithinZeroToSevenAndSave()
		{
			using (TestProject project = new TestProject())
			using (MainForm form = StartEditing(project, TilesetKind.A))
			{
				form.Mode = EditMode.TerrainTag;

				// Autotile 3 takes tags too.
				Click(form, 100, 5, MouseButtons.Right);
				// Tile 3 starts at 0. The earlier right click would give -1 and is ignored, and
				// the eight left clicks raise the tag to 7, with the eighth ignored. At x = 130
				// (tile 4), a left click, then a right click, then an ignored right click end at
				// 0.
				for (int i = 0; i < 8; i++)
					Click(form, 100, 5, MouseButtons.Left);
				Click(form, 130, 5, MouseButtons.Left);
				Click(form, 130, 5, MouseButtons.Right);
				Click(form, 130, 5, MouseButtons.Right);

				Assert.True(CurrentProject.Changed);
				Assert.True(form.SaveProject());
				Assert.Equal(7, ReloadedTile(TilesetKind.A, 3).TerrainTag);
				Assert.Equal(0, CurrentProject.TilesetInfo[TilesetKind.A].TileInfos[4].TerrainTag);
			}
		}
	}
}
