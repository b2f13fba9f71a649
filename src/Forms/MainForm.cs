/*
 * Shows one tileset image of the open project and lets the user edit each tile's passage flags or
 * terrain tag on top of it. The form keeps no tile data itself: it reads and writes the tiles
 * through the static CurrentProject, using the selected Kind to pick the tileset. Mouse clicks on
 * the PictureBox become tile indexes through TileSize and TileColumns. In passage mode a click
 * opens PassageMenu, and the chosen item toggles a flag on the tile remembered in _menuTileIndex.
 * In terrain-tag mode the click changes the tag directly. Every edit goes through TileChanged,
 * which marks the project changed and repaints only that tile, while Kind and Mode changes go
 * through RefreshView.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Forms {
	/// <summary>
	/// タイルセットを表示し、通行フラグと地形タグを編集するメインウィンドウです。
	/// </summary>
	internal class MainForm : Form {
		/// <summary>
		/// タイトルバーなどに表示するアプリケーション名です。
		/// </summary>
		public const string ApplicationName = "VXTilesetTool";

		/// <summary>
		/// タイルの一辺のピクセル数です。
		/// </summary>
		private const int TileSize = 32;

		/// <summary>
		/// タイルセット画像の横に並ぶタイルの数です。
		/// </summary>
		private const int TileColumns = 8;

		/// <summary>
		/// Aセットのオートタイル（上半分）の数です。通行フラグを持ちません。
		/// </summary>
		private const int AutoTileCount = 128;

		/// <summary>
		/// 地形タグの最大値です。
		/// </summary>
		private const int MaxTerrainTag = 7;

		/// <summary>
		/// 通行フラグのメニューに並べる値です。先頭から PassageMarks と対応します。
		/// </summary>
		private static readonly PassageFlags[] MenuPassageFlags = {
			PassageFlags.Up, PassageFlags.Down, PassageFlags.Left, PassageFlags.Right,
			PassageFlags.Wall, PassageFlags.None
		};

		/// <summary>
		/// 通行フラグのメニューの表示名です。
		/// </summary>
		private static readonly string[] MenuPassageTexts = {
			"上に通行不可", "下に通行不可", "左に通行不可", "右に通行不可", "壁", "通行フラグなし"
		};

		/// <summary>
		/// 上下左右の通行不可と壁の印です。
		/// </summary>
		private static readonly Image[] PassageMarks = {
			CreateMark(g => g.FillRectangle(Brushes.Red, 2, 1, 28, 4)),
			CreateMark(g => g.FillRectangle(Brushes.Red, 2, 27, 28, 4)),
			CreateMark(g => g.FillRectangle(Brushes.Red, 1, 2, 4, 28)),
			CreateMark(g => g.FillRectangle(Brushes.Red, 27, 2, 4, 28)),
			CreateMark(g => {
				g.FillRectangle(Brushes.Orange, 8, 10, 16, 12);
				g.DrawLine(Pens.Black, 8, 16, 24, 16);
				g.DrawLine(Pens.Black, 16, 10, 16, 16);
			})
		};

		/// <summary>
		/// システムの通行設定で通行できることを示す印（○）です。
		/// </summary>
		private static readonly Image PassableMark = CreateMark(g => {
			using( Pen pen = new Pen(Color.Blue, 3) )
				g.DrawEllipse(pen, 8, 8, 16, 16);
		});

		/// <summary>
		/// システムの通行設定で通行できないことを示す印（×）です。
		/// </summary>
		private static readonly Image BlockMark = CreateMark(g => {
			using( Pen pen = new Pen(Color.Red, 3) ) {
				g.DrawLine(pen, 9, 9, 23, 23);
				g.DrawLine(pen, 23, 9, 9, 23);
			}
		});

		/// <summary>
		/// システムの通行設定で重ね合わせて表示されることを示す印（☆）です。
		/// </summary>
		private static readonly Image OverlayMark = CreateMark(g => g.FillPolygon(Brushes.Yellow, new Point[] {
			new Point(24, 1), new Point(26, 7), new Point(31, 7), new Point(27, 10), new Point(29, 16),
			new Point(24, 12), new Point(19, 16), new Point(21, 10), new Point(17, 7), new Point(22, 7)
		}));

		/// <summary>
		/// 地形タグを描くフォントです。
		/// </summary>
		private static readonly Font TagFont = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold);

		/// <summary>
		/// 地形タグをタイルの中央に描く書式です。
		/// </summary>
		private static readonly StringFormat TagFormat = new StringFormat {
			Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center
		};

		/// <summary>
		/// 表示しているタイルセットの種類を格納するフィールドです。
		/// </summary>
		private TilesetKind _kind = TilesetKind.A;

		/// <summary>
		/// 編集モードを格納するフィールドです。
		/// </summary>
		private EditMode _mode = EditMode.Passage;

		/// <summary>
		/// 通行フラグのメニューを開いたタイルの番号です。
		/// </summary>
		private int _menuTileIndex;

		/// <summary>
		/// タイルセット画像を表示するビューです。
		/// </summary>
		private PictureBox _view;

		/// <summary>
		/// タイルをクリックしたときに開く通行フラグのメニューです。
		/// </summary>
		internal ContextMenuStrip PassageMenu;

		/// <summary>
		/// タイルセットの種類を選ぶメニュー項目です。
		/// </summary>
		private ToolStripMenuItem[] _kindItems;

		/// <summary>
		/// 編集モードを選ぶメニュー項目です。
		/// </summary>
		private ToolStripMenuItem _passageModeItem, _terrainTagModeItem;

		/// <summary>
		/// 表示しているタイルセットの種類を取得または設定します。
		/// </summary>
		internal TilesetKind Kind {
			get {
				return _kind;
			}
			// Setting the kind swaps the shown image and moves the menu check mark, so changing
			// _kind directly would leave both stale.
			set {
				_kind = value;
				RefreshView();
			}
		}

		/// <summary>
		/// 編集モードを取得または設定します。
		/// </summary>
		internal EditMode Mode {
			get {
				return _mode;
			}
			// The paint handler draws flags or tags depending on the mode, so the setter has to
			// repaint the whole view.
			set {
				_mode = value;
				RefreshView();
			}
		}

		/// <summary>
		/// 新しいインスタンスを初期化します。
		/// </summary>
		public MainForm() {
			// This is the default size for a first run. Saved bounds below replace it.
			Size = new Size(480, 640);
			// An empty rectangle means no bounds were saved. Without FormStartPosition.Manual,
			// Windows would pick its own position and ignore the Bounds value.
			if( !Settings.MainFormBounds.IsEmpty ) {
				StartPosition = FormStartPosition.Manual;
				Bounds = Settings.MainFormBounds;
			}//if
			WindowState = Settings.MainFormState;

			//----
			Image hatch = Settings.CreateHatchImage();
			// The same hatch image serves as background for both the panel and the view, so areas
			// outside the tileset image look the same as transparent pixels inside it.
			_view = new PictureBox();
			_view.BackgroundImage = hatch;
			_view.Paint += ViewPaint;
			_view.MouseClick += ViewMouseClick;

			Panel panel = new Panel();
			panel.Dock = DockStyle.Fill;
			panel.AutoScroll = true;
			panel.BackgroundImage = hatch;
			panel.Controls.Add(_view);

			//----
			PassageMenu = new ContextMenuStrip();
			// Each item's Tag holds its flag. Both ViewMouseClick and PassageMenuItemClick read
			// the flag back from the Tag rather than from the item's position in the menu.
			for( int i = 0; i < MenuPassageFlags.Length; i++ ) {
				ToolStripMenuItem item = new ToolStripMenuItem(MenuPassageTexts[i], null, PassageMenuItemClick);
				item.Tag = MenuPassageFlags[i];
				PassageMenu.Items.Add(item);
			}//for

			//----
			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem fileMenu = new ToolStripMenuItem("ファイル(&F)");
			fileMenu.DropDownItems.Add(new ToolStripMenuItem("開く(&O)...", null, OpenMenuClick, Keys.Control | Keys.O));
			fileMenu.DropDownItems.Add(new ToolStripMenuItem("上書き保存(&S)", null, (s, e) => SaveProject(), Keys.Control | Keys.S));
			fileMenu.DropDownItems.Add(new ToolStripMenuItem("閉じる(&C)", null, CloseMenuClick));
			fileMenu.DropDownItems.Add(new ToolStripSeparator());
			fileMenu.DropDownItems.Add(new ToolStripMenuItem("終了(&X)", null, (s, e) => Close()));

			ToolStripMenuItem kindMenu = new ToolStripMenuItem("タイルセット(&T)");
			// One item is built per TilesetKind value, in enum order.
			Array kinds = Enum.GetValues(typeof(TilesetKind));
			_kindItems = new ToolStripMenuItem[kinds.Length];
			for( int i = 0; i < kinds.Length; i++ ) {
				// The variable is declared inside the loop, so each lambda captures its own kind
				// instead of the last one.
				TilesetKind kind = (TilesetKind)kinds.GetValue(i);
				_kindItems[i] = new ToolStripMenuItem(kind.ToString(), null, (s, e) => Kind = kind);
				_kindItems[i].Tag = kind;
				kindMenu.DropDownItems.Add(_kindItems[i]);
			}//for

			ToolStripMenuItem modeMenu = new ToolStripMenuItem("モード(&M)");
			_passageModeItem = new ToolStripMenuItem("通行設定(&P)", null, (s, e) => Mode = EditMode.Passage);
			_terrainTagModeItem = new ToolStripMenuItem("地形タグ(&T)", null, (s, e) => Mode = EditMode.TerrainTag);
			modeMenu.DropDownItems.Add(_passageModeItem);
			modeMenu.DropDownItems.Add(_terrainTagModeItem);

			ToolStripMenuItem helpMenu = new ToolStripMenuItem("ヘルプ(&H)");
			helpMenu.DropDownItems.Add(new ToolStripMenuItem("ヘルプ(&H)", null, (s, e) => OpenDocument(Settings.HelpFilePath), Keys.F1));
			helpMenu.DropDownItems.Add(new ToolStripMenuItem("Readme(&R)", null, (s, e) => OpenDocument(Settings.ReadmeFilePath)));
			helpMenu.DropDownItems.Add(new ToolStripMenuItem("バージョン情報(&A)", null, VersionMenuClick));

			menu.Items.AddRange(new ToolStripItem[] { fileMenu, kindMenu, modeMenu, helpMenu });

			//----
			// The fill panel is added before the menu so that the menu takes the top first.
			Controls.Add(panel);
			Controls.Add(menu);
			MainMenuStrip = menu;

			// Shows the image of any project Program.Main loaded before the form was created, and
			// sets the title and check marks.
			RefreshView();
		}

		/// <summary>
		/// 指定したプロジェクトを開きます。
		/// </summary>
		/// <param name="path">プロジェクトファイル（*.rvproj）のパス</param>
		/// <returns>開けたら true、Game.ini がなければ false</returns>
		internal bool OpenProject(string path) {
			// Load disposes the images of the project in view, so the view lets go of them first.
			_view.Image = null;
			// The path has to be set before Load, because Load reads the project from it.
			CurrentProject.ProjectPath = path;
			CurrentProject.Load();
			RefreshView();
			// Load does not report failure itself. A folder without Game.ini leaves the project
			// invalid, and in that case RefreshView has already cleared the view and reset the
			// title.
			return CurrentProject.IsValid();
		}

		/// <summary>
		/// プロジェクトを保存します。
		/// </summary>
		/// <returns>保存できたかどうか</returns>
		internal bool SaveProject() {
			// When saving fails, Changed stays true, so the title keeps its asterisk and
			// ConfirmSave will ask again.
			if( !CurrentProject.Save() ) {
				MessageBox.Show(this, "保存できませんでした。", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}//if

			CurrentProject.Changed = false;
			UpdateTitle();
			return true;
		}

		/// <summary>
		/// 変更があれば、保存するかどうかを尋ねます。
		/// </summary>
		/// <returns>続けてよければ true、キャンセルされたか保存できなければ false</returns>
		private bool ConfirmSave() {
			// With no open project or no unsaved edits there is nothing to lose, so the caller
			// goes ahead without a dialog.
			if( !CurrentProject.IsValid() || !CurrentProject.Changed )
				return true;

			// Closing the dialog counts as Cancel and falls to default, stopping the caller. Yes
			// only lets the caller continue if the save succeeds.
			switch( MessageBox.Show(this, "変更を保存しますか？", ApplicationName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) ) {
				case DialogResult.Yes: return SaveProject();
				case DialogResult.No: return true;
				default: return false;
			}//switch
		}

		/// <summary>
		/// タイトルバー、メニューの選択、ビューを今の状態に合わせます。
		/// </summary>
		private void RefreshView() {
			Image image;
			// TryGetValue leaves image null when the kind has no image, for example with no
			// project open. The view then shrinks to zero size and the panel shows only the hatch.
			CurrentProject.TilesetImage.TryGetValue(_kind, out image);
			_view.Image = image;
			_view.Size = (image != null) ? image.Size : Size.Empty;
			_view.Invalidate();

			// Tag holds a boxed TilesetKind, so Equals compares by value. Exactly the item of the
			// current kind gets checked.
			foreach( ToolStripMenuItem item in _kindItems )
				item.Checked = _kind.Equals(item.Tag);
			_passageModeItem.Checked = (_mode == EditMode.Passage);
			_terrainTagModeItem.Checked = (_mode == EditMode.TerrainTag);
			UpdateTitle();
		}

		/// <summary>
		/// タイトルバーにプロジェクト名と、未保存の変更があるかどうかを表示します。
		/// </summary>
		private void UpdateTitle() {
			Text = ApplicationName;
			// For example, a project titled Game with edits shows "Game * - VXTilesetTool".
			// Without a valid project only the application name is shown.
			if( CurrentProject.IsValid() )
				Text = CurrentProject.Title + (CurrentProject.Changed ? " *" : "") + " - " + ApplicationName;
		}

		/// <summary>
		/// 指定した位置にあるタイルの番号を取得します。
		/// </summary>
		/// <param name="location">ビュー上の位置</param>
		/// <returns>タイルの番号。タイルがなければ -1</returns>
		private static int GetTileIndex(Point location) {
			// Integer division truncates toward zero, so x = -5 gives column 0. That is why
			// negative coordinates are rejected separately below.
			int column = location.X / TileSize;
			int row = location.Y / TileSize;

			// The row limit comes from the tile table size, not the image height. With no valid
			// project, every click is ignored.
			if( !CurrentProject.IsValid() || location.X < 0 || location.Y < 0
				|| column >= TileColumns || row >= Tileset.TileInfoTableSize / TileColumns )
				return -1;

			// Example: (40, 70) gives column 1 and row 2, so the index is 2 * 8 + 1 = 17.
			return row * TileColumns + column;
		}

		/// <summary>
		/// 指定した番号のタイルの矩形を取得します。
		/// </summary>
		private static Rectangle GetTileRectangle(int index) {
			// This is the inverse of GetTileIndex: index 17 gives (32, 64, 32, 32).
			return new Rectangle((index % TileColumns) * TileSize, (index / TileColumns) * TileSize, TileSize, TileSize);
		}

		/// <summary>
		/// 指定した番号のタイルが通行フラグを持つかどうかを取得します。
		/// </summary>
		private bool HasPassage(int index) {
			// Only kind A has tiles without passage flags: its first 128 indexes, the autotiles.
			// Every tile of the other kinds has them.
			return !(_kind == TilesetKind.A && index < AutoTileCount);
		}

		/// <summary>
		/// タイルの編集を記録し、そのタイルを描き直します。
		/// </summary>
		private void TileChanged(int index) {
			CurrentProject.Changed = true;
			// Only the edited tile's rectangle is invalidated, so ViewPaint's clip test skips
			// every other tile.
			_view.Invalidate(GetTileRectangle(index));
			UpdateTitle();
		}

		/// <summary>
		/// ビューのクリックで、タイルの通行フラグのメニューを開くか、地形タグを増減します。
		/// </summary>
		internal void ViewMouseClick(object sender, MouseEventArgs e) {
			int index = GetTileIndex(e.Location);
			if( index < 0 )
				return;

			TileInfo tile = CurrentProject.TilesetInfo[_kind].TileInfos[index];
			if( _mode == EditMode.TerrainTag ) {
				// Left adds 1, right subtracts 1, and any other button gives 0, which is ignored.
				// A step that would leave 0..7 is also dropped: a left click on tag 7 would give 8
				// and changes nothing.
				int step = (e.Button == MouseButtons.Left) ? 1 : ((e.Button == MouseButtons.Right) ? -1 : 0);
				int tag = tile.TerrainTag + step;
				if( step == 0 || tag < 0 || tag > MaxTerrainTag )
					return;

				tile.TerrainTag = tag;
				TileChanged(index);
			}
			else if( HasPassage(index) ) {
				// The menu's click handler gets no location, so the tile index is stored here for
				// PassageMenuItemClick.
				_menuTileIndex = index;
				// An item is checked when the tile has any bit of that item's flag set.
				foreach( ToolStripMenuItem item in PassageMenu.Items )
					item.Checked = (tile.Passage & (PassageFlags)item.Tag) != 0;
				// The menu is positioned relative to the view, so it opens at the clicked point
				// even when the panel is scrolled.
				PassageMenu.Show(_view, e.Location);
			}//if
		}

		/// <summary>
		/// 通行フラグのメニューで選んだフラグを切り替えます。
		/// </summary>
		private void PassageMenuItemClick(object sender, EventArgs e) {
			// XOR toggles only the chosen flag. Example: a tile with only None, then Up chosen,
			// holds None and Up. Choosing None next leaves Up alone.
			CurrentProject.TilesetInfo[_kind].TileInfos[_menuTileIndex].Passage ^= (PassageFlags)((ToolStripItem)sender).Tag;
			TileChanged(_menuTileIndex);
		}

		/// <summary>
		/// 各タイルの通行フラグか地形タグを描きます。
		/// </summary>
		private void ViewPaint(object sender, PaintEventArgs e) {
			if( !CurrentProject.IsValid() )
				return;

			TileInfo[] tiles = CurrentProject.TilesetInfo[_kind].TileInfos;
			for( int i = 0; i < tiles.Length; i++ ) {
				Rectangle rect = GetTileRectangle(i);
				// Tiles outside the area being repainted are skipped. This is what lets
				// TileChanged redraw a single tile cheaply.
				if( !e.ClipRectangle.IntersectsWith(rect) )
					continue;

				if( _mode == EditMode.TerrainTag ) {
					string text = tiles[i].TerrainTag.ToString();
					// The black copy is offset by one pixel under the white text, giving a shadow
					// so the digit stays readable on both light and dark tiles.
					e.Graphics.DrawString(text, TagFont, Brushes.Black, new Rectangle(rect.X + 1, rect.Y + 1, TileSize, TileSize), TagFormat);
					e.Graphics.DrawString(text, TagFont, Brushes.White, rect, TagFormat);
				}
				else if( HasPassage(i) ) {
					DrawPassage(e.Graphics, tiles[i], rect);
				}//if
			}//for
		}

		/// <summary>
		/// タイルの通行フラグを描きます。通行フラグなしのタイルには、システムの通行設定を半透明で描きます。
		/// </summary>
		private static void DrawPassage(Graphics g, TileInfo tile, Rectangle rect) {
			// A tile whose Passage includes the None flag shows the System.rvdata setting instead:
			// a cross when characters are blocked, otherwise a circle, plus a star for overlay.
			// All of these are drawn with the translucent attributes.
			if( (tile.Passage & PassageFlags.None) != 0 ) {
				ImageAttributes trans = SystemData.Icon.TransImageAttribute;
				bool blocked = (tile.SystemPassage & SystemPassageFlags.BlockCharacter) != 0;
				DrawMark(g, blocked ? BlockMark : PassableMark, rect, trans);
				if( (tile.SystemPassage & SystemPassageFlags.Overlay) != 0 )
					DrawMark(g, OverlayMark, rect, trans);
				return;
			}//if

			// PassageMarks has one entry fewer than MenuPassageFlags, so the loop pairs the four
			// directions and Wall with their marks, and None never gets a mark of its own.
			for( int i = 0; i < PassageMarks.Length; i++ ) {
				if( (tile.Passage & MenuPassageFlags[i]) != 0 )
					DrawMark(g, PassageMarks[i], rect, SystemData.Icon.DefaultImageAttribute);
			}//for
		}

		/// <summary>
		/// 印をタイルの上に描きます。
		/// </summary>
		private static void DrawMark(Graphics g, Image mark, Rectangle rect, ImageAttributes attributes) {
			// The full 32 by 32 mark is drawn into the tile rectangle through the given
			// attributes, which decide whether it is drawn translucent.
			g.DrawImage(mark, rect, 0, 0, TileSize, TileSize, GraphicsUnit.Pixel, attributes);
		}

		/// <summary>
		/// 透明な背景に印を描いた画像を作ります。
		/// </summary>
		/// <param name="draw">印を描く処理</param>
		private static Image CreateMark(Action<Graphics> draw) {
			// A new bitmap starts fully transparent, so only the drawn shape covers the tile.
			Image image = new Bitmap(TileSize, TileSize);
			using( Graphics g = Graphics.FromImage(image) ) {
				g.SmoothingMode = SmoothingMode.AntiAlias;
				draw(g);
			}
			return image;
		}

		/// <summary>
		/// [開く] メニューの処理です。
		/// </summary>
		private void OpenMenuClick(object sender, EventArgs e) {
			// Unsaved edits are settled before the file dialog opens. Cancelling that question
			// stops the open completely.
			if( !ConfirmSave() )
				return;

			using( OpenFileDialog dialog = new OpenFileDialog() ) {
				dialog.Filter = SystemData.VX.Filter;
				// The dialog starts in the folder and with the file filter that SystemData.VX
				// provides.
				dialog.InitialDirectory = SystemData.VX.GetBaseLocationPath();
				if( dialog.ShowDialog(this) != DialogResult.OK )
					return;

				if( !OpenProject(dialog.FileName) )
					MessageBox.Show(this, "Game.ini が見つからないため、プロジェクトを開けませんでした。", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// [閉じる] メニューの処理です。
		/// </summary>
		private void CloseMenuClick(object sender, EventArgs e) {
			if( !ConfirmSave() )
				return;

			// As in OpenProject, the view lets go of the image before the project changes.
			_view.Image = null;
			CurrentProject.Close();
			RefreshView();
		}

		/// <summary>
		/// ヘルプや説明のファイルを既定のビューアーで開きます。
		/// </summary>
		private void OpenDocument(string path) {
			try {
				// Process.Start with a file path opens it in the program associated with its type.
				// A missing file or a Win32Exception, for example when no association exists,
				// falls through to the warning.
				if( File.Exists(path) ) {
					Process.Start(path);
					return;
				}//if
			}
			catch( Win32Exception ) {
			}
			MessageBox.Show(this, path + " を開けませんでした。", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		/// <summary>
		/// [バージョン情報] メニューの処理です。
		/// </summary>
		private void VersionMenuClick(object sender, EventArgs e) {
			MessageBox.Show(this, ApplicationName + " バージョン " + Settings.GetVersionString(), "バージョン情報");
		}

		/// <summary>
		/// 閉じる前に、変更を保存するかどうかを尋ねます。
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e) {
			// Cancelling keeps the window open. The base method is still called, so Closing
			// handlers see the Cancel flag.
			if( !ConfirmSave() )
				e.Cancel = true;
			base.OnFormClosing(e);
		}

		/// <summary>
		/// 閉じたときのウィンドウの位置、大きさ、状態を設定に戻します。
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e) {
			Settings.MainFormState = WindowState;
			// When the window is maximized or minimized, RestoreBounds holds its normal-state
			// rectangle. Saving that keeps a sensible size for the next start.
			Settings.MainFormBounds = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;
			base.OnFormClosed(e);
		}
	}//class
}//namespace
