/*
 * Holds the state of one open tile-set project in static members: the project path (kept in
 * Settings.OpenedProject), the title and RTP name from Game.ini, one Tileset record per kind A to
 * E, and one composed 256×1024 image per kind. Load resets everything through Close and then reads
 * Game.ini. It reads the passage and terrain tables of Data/TilesetEx.rvdata and the passage table
 * of Data/System.rvdata into the Tileset records, and builds the images from PNG files found in
 * the project's Graphics/System directory or else in the RTP's. Save writes the records back
 * through Marshal helpers into a temporary file, then copies it over TilesetEx.rvdata. The Dump
 * and Load methods must keep the same byte offsets, because each table is located only by its
 * offset.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections.Generic;
using TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool
{
    /// <summary>
    /// Every member is static, so the whole program shares one current project; Initialize or Load
    /// must run before TilesetInfo or TilesetImage are indexed, since both start out null.
    /// </summary>
    sealed class CurrentProject
    {
        const string TilesetVersion = "1";
        const int TilesetVersionInt = 1;
        /// <summary>
        /// A relative path, joined both under the project directory and under the RTP path, so that
        /// a single tile file name can be looked up in either place.
        /// </summary>
        static readonly string GraphicsDirectory = Path.Combine("Graphics", "System");
        const string TilesetXmlFileName = "TilesetEx.xml";
        /// <summary>
        /// Save writes to this file in the Data directory first, so an error while dumping leaves
        /// the existing TilesetEx.rvdata untouched.
        /// </summary>
        const string TilesetTempFileName = "TilesetEx.$$$";
        const string TilesetRvdata = "TilesetEx.rvdata";
        const string SystemRvdata = "System.rvdata";

        /// <summary>
        /// Read and written only through Changed; Initialize resets it to false.
        /// </summary>
        static bool _changed;
        static string _title;
        static string _rtpName;
        /// <summary>
        /// Replaced by a new dictionary in ClearTilesetInfo. The load methods then change the
        /// Tileset objects in place rather than adding keys.
        /// </summary>
        static Dictionary<TilesetKind, Tileset> _tilesetInfo;
        /// <summary>
        /// Owns the images: ClearTilesetImage disposes each one before emptying the dictionary, so
        /// callers should not dispose images taken from it.
        /// </summary>
        static Dictionary<TilesetKind, Image> _tilesetImage;

        /// <summary>
        /// Has no field of its own. It reads and writes Settings.OpenedProject, so IsValid and
        /// every derived directory follow that setting.
        /// </summary>
        public static string ProjectPath
        {
            get { return Settings.OpenedProject; }
            set { Settings.OpenedProject = value; }
        }

        /// <summary>プロジェクトのディレクトリのパスを返します</summary>
        public static string ProjectDirectory
        {
            // The directory part of ProjectPath; the Data and Graphics/System paths below are
            // built from it.
            get { return Path.GetDirectoryName(ProjectPath); }
        }

        /// <summary>プロジェクトのDataディレクトリのパスを返します</summary>
        public static string ProjectDataDirectory
        {
            get { return Path.Combine(ProjectDirectory, "Data"); }
        }

        /// <summary>プロジェクトのTilesetディレクトリのパスを返します</summary>
        public static string ProjectTilesetDirectory
        {
            get { return Path.Combine(ProjectDirectory, GraphicsDirectory); }
        }

        /// <summary>データが編集されたかどうかを示す値を取得または設定します</summary>
        public static bool Changed
        {
            get { return _changed; }
            set { _changed = value; }
        }

        /// <summary>プロジェクト名を取得または設定します</summary>
        public static string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>使用するRTP名を取得または設定します</summary>
        public static string RTPName
        {
            get { return _rtpName; }
            set { _rtpName = value; }
        }

        /// <summary>RTPのTilesetディレクトリのパスを返します</summary>
        public static string RTPTilesetDirectory
        {
            // Used as the fallback when GetTilesetImageFilename finds no tile file in the project
            // itself.
            get { return Path.Combine(SystemData.VX.GetRTPPath(), GraphicsDirectory); }
        }

        /// <summary>
        /// 各Tileset情報を取得または設定します
        /// </summary>
        public static Dictionary<TilesetKind, Tileset> TilesetInfo
        {
            get { return _tilesetInfo; }
            set { _tilesetInfo = value; }
        }

        /// <summary>
        /// 各Tilesetのイメージを取得または設定します
        /// </summary>
        public static Dictionary<TilesetKind, Image> TilesetImage
        {
            get { return _tilesetImage; }
            set { _tilesetImage = value; }
        }

        /// <summary>すべての情報を初期化します</summary>
        public static void Initialize()
        {
            // Resets the scalar state and creates an empty image dictionary, which
            // LoadTilesetImage can then fill with Add. Images already held are not disposed here;
            // Close does that first through ClearTilesetImage.
            CurrentProject.Changed = false;
            CurrentProject.Title = "";
            CurrentProject.RTPName = "";

            CurrentProject.TilesetImage = new Dictionary<TilesetKind, Image>();
            ClearTilesetInfo();
        }

        /// <summary>
        /// Tileset情報を消去します
        /// </summary>
        static void ClearTilesetInfo()
        {
            // Puts a fresh Tileset under each of the five kinds, so the loaders and dumpers can
            // index A to E without a KeyNotFoundException, even when no file was read.
            CurrentProject.TilesetInfo = new Dictionary<TilesetKind, Tileset>();
            CurrentProject.TilesetInfo.Add(TilesetKind.A, new Tileset(TilesetKind.A));
            CurrentProject.TilesetInfo.Add(TilesetKind.B, new Tileset(TilesetKind.B));
            CurrentProject.TilesetInfo.Add(TilesetKind.C, new Tileset(TilesetKind.C));
            CurrentProject.TilesetInfo.Add(TilesetKind.D, new Tileset(TilesetKind.D));
            CurrentProject.TilesetInfo.Add(TilesetKind.E, new Tileset(TilesetKind.E));
        }

        /// <summary>Tilesetのイメージを消去します</summary>
        static void ClearTilesetImage()
        {
            // TilesetImage is still null if Close runs before Initialize ever has.
            if (CurrentProject.TilesetImage == null)
                return;
            // Disposing before Clear releases the GDI+ bitmaps; clearing alone would only drop the
            // references.
            foreach (Image image in CurrentProject.TilesetImage.Values)
                image.Dispose();
            CurrentProject.TilesetImage.Clear();
        }

        /// <summary>この情報が有効かどうかを取得します</summary>
        public static bool IsValid()
        {
            // A project counts as open only when the path is neither null nor empty; Close sets it
            // to the empty string.
            return (CurrentProject.ProjectPath != null && !"".Equals(CurrentProject.ProjectPath));
        }

        /// <summary>プロジェクトを閉じます</summary>
        public static void Close()
        {
            // Images are disposed only for an open project; Initialize then replaces both
            // dictionaries either way.
            if (CurrentProject.IsValid())
                ClearTilesetImage();
            // Cleared before Initialize, so IsValid returns false from here on.
            CurrentProject.ProjectPath = "";
            Initialize();
        }

        /// <summary>
        /// Gameファイルからプロジェクトの情報を読み込みます
        /// </summary>
        public static void Load()
        {
            // Close empties ProjectPath, so the path is saved first and restored afterwards; the
            // dictionaries stay freshly initialized for the loaders below.
            string save = ProjectPath;
            Close();
            ProjectPath = save;

            string gameIniPath = Path.Combine(ProjectDirectory, "Game.ini");
            if (!File.Exists(gameIniPath))
            {
                // Without Game.ini the project is left closed, with an empty path and default
                // data.
                Close();
                return;
            }

            // Both values come from the [Game] section of Game.ini through IniFile.Read.
            Title = IniFile.Read("Game", "Title", gameIniPath);
            RTPName = IniFile.Read("Game", "RTP", gameIniPath);

            // Both loaders write into the Tileset objects created by Initialize: TilesetEx.rvdata
            // fills Passage and TerrainTag, and System.rvdata fills SystemPassage. Their boolean
            // results are not checked here. If a file is missing or fails partway, entries not yet
            // read keep the defaults from ClearTilesetInfo.
            CurrentProject.LoadTilesetInfo();
            CurrentProject.LoadSystemPassageInfo();
            // Runs last and uses Add, so it depends on Close having left TilesetImage empty; a
            // second Add for the same kind would throw.
            CurrentProject.LoadTilesetImage();
        }

        /// <summary>
        /// プロジェクトの情報を設定ファイルに保存します
        /// </summary>
        /// <returns>保存したかどうか</returns>
        public static bool Save()
        {
            // Nothing is written while no project is open.
            if (!CurrentProject.IsValid())
                return false;

            // The temporary file sits in the same Data directory as the target, and both paths are
            // built from the same ProjectDataDirectory.
            string tilesetTemp = Path.Combine(ProjectDataDirectory, TilesetTempFileName);
            string tilesetPath = Path.Combine(CurrentProject.ProjectDataDirectory, TilesetRvdata);
            bool savedFlag = true;
            FileStream fs = null;
            try
            {
                // CreateNew throws IOException if the temporary file already exists; the catch
                // below then sets savedFlag to false while fs stays null.
                fs = new FileStream(tilesetTemp, FileMode.CreateNew);
                // The order is fixed by the file format: header, then @passages, then
                // @terrain_tags, then @version. The header ends with the instance variable count of
                // the serialized object.
                DumpHeader(fs);
                DumpPassageTable(fs);
                DumpTerrainTagTable(fs);
                DumpTilesetVersion(fs);
            }
            catch (IOException)
            {
                savedFlag = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }

            if (savedFlag)
            {
                // Overwrites TilesetEx.rvdata only after every section was dumped without an
                // IOException. Exceptions from Copy or Delete are not caught here and reach the
                // caller.
                File.Copy(tilesetTemp, tilesetPath, true);
                File.Delete(tilesetTemp);
            }
            else if (fs != null)
            {
                // 書込み途中で失敗した一時ファイルを残すと、次の保存が CreateNew で失敗します
                File.Delete(tilesetTemp);
            }

            return savedFlag;
        }

        #region イメージファイル読込み

        /// <summary>
        /// Tilesetのイメージを読み込みます
        /// </summary>
        static void LoadTilesetImage()
        {
            // Kind A is assembled from the five TileA files, while B to E each come from one file.
            CurrentProject.TilesetImage.Add(TilesetKind.A, CreateTilesetImageA());
            CurrentProject.TilesetImage.Add(TilesetKind.B, CreateGeneralTilesetImage(TilesetKind.B));
            CurrentProject.TilesetImage.Add(TilesetKind.C, CreateGeneralTilesetImage(TilesetKind.C));
            CurrentProject.TilesetImage.Add(TilesetKind.D, CreateGeneralTilesetImage(TilesetKind.D));
            CurrentProject.TilesetImage.Add(TilesetKind.E, CreateGeneralTilesetImage(TilesetKind.E));
        }

        /// <summary>
        /// Gameに登録された指定のTilesetのファイルパスを取得します
        /// </summary>
        /// <param name="kind">Tilesetの種類</param>
        /// <param name="number">Tilesetの番号（Aのみ、それ以外は未指定）</param>
        /// <returns>Tilesetのファイルパス</returns>
        static string GetTilesetImageFilename(TilesetKind kind, int number)
        {
            string filename;
            // Kind A with number 3 gives "TileA3.png". Any other kind uses the enum name, so kind
            // C gives "TileC.png".
            if (kind == TilesetKind.A)
                filename = String.Format("TileA{0}.png", number);
            else
                filename = String.Format("Tile{0}.png", kind);

            string filepath = Path.Combine(ProjectTilesetDirectory, filename);
            // Falls back to the RTP directory without checking that the file exists there; every
            // caller checks File.Exists itself before loading.
            if (!File.Exists(filepath))
                filepath = Path.Combine(RTPTilesetDirectory, filename);
            return filepath;
        }

        /// <summary>
        /// Gameに登録された指定のTilesetのファイルパスを取得します
        /// </summary>
        /// <param name="kind">Tilesetの種類</param>
        /// <returns>Tilesetのファイルパス</returns>
        static string GetTilesetImageFilename(TilesetKind kind)
        {
            return CurrentProject.GetTilesetImageFilename(kind, 0);
        }

        /// <summary>
        /// AのTilesetイメージを作ります
        /// </summary>
        /// <returns>Tilesetイメージ</returns>
        static Image CreateTilesetImageA()
        {
            // The 256×1024 canvas is split into vertical bands: water at y 0–63, ground at 64–191,
            // building at 192–319, wall at 320–511, and floor at 512–1023. Any band whose source
            // file is missing stays transparent.
            Image image = new Bitmap(256, 32 * 16 * 2);
            using (Graphics g = Graphics.FromImage(image))
            {
                CurrentProject.DrawWaterTile(g);
                CurrentProject.DrawGroundTile(g);
                CurrentProject.DrawBuildingTile(g);
                CurrentProject.DrawWallTile(g);
                CurrentProject.DrawFloorTile(g);
            }
            return image;
        }

        /// <summary>
        /// Tilesetイメージを作ります
        /// </summary>
        /// <param name="kind">Tilesetの種類</param>
        /// <returns>Tilesetイメージ</returns>
        static Image CreateGeneralTilesetImage(TilesetKind kind)
        {
            // A missing source file yields a blank bitmap of the same size rather than null, so
            // every kind always has an image.
            Image image = new Bitmap(256, 32 * 16 * 2);

            string filename = CurrentProject.GetTilesetImageFilename(kind);
            if (!File.Exists(filename))
                return image;

            using (Graphics g = Graphics.FromImage(image))
            using (Image image2 = Image.FromFile(filename))
            {
                // The source is read as two 256×512 halves; the left half is copied to y 0–511 of
                // the canvas.
                Rectangle rect1 = new Rectangle(0, 0, 256, 512);
                Rectangle rect2 = new Rectangle(0, 0, 256, 512);
                g.DrawImage(image2, rect1, rect2, GraphicsUnit.Pixel);

                // Moving the destination down by 512 and the source right by 256 copies the right
                // half (x 256–511) to y 512–1023, turning a 512-wide sheet into one 256-wide
                // column.
                rect1.Y += 512;
                rect2.X += 256;
                g.DrawImage(image2, rect1, rect2, GraphicsUnit.Pixel);
            }
            return image;
        }

        /// <summary>水タイルを書きます</summary>
        /// <param name="g">書き込み対象のGraphics</param>
        static void DrawWaterTile(Graphics g)
        {
            // TileA1 fills rows y 0–63.
            string filename = CurrentProject.GetTilesetImageFilename(TilesetKind.A, 1);
            if (!File.Exists(filename))
                return;

            using (Image image = Image.FromFile(filename))
            {
                // The cell at (0,0) receives the source block at (0,0) as is. The cell at (32,0)
                // then receives two overlaid layers, taken from (16,48) and (0,96).
                Rectangle rect1 = new Rectangle(0, 0, 32, 32);
                Rectangle rect2 = new Rectangle(0, 0, 32, 32);
                // 左側
                g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                rect1.X = 32;
                rect2.X = 16;
                rect2.Y = 48;
                g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                rect2.X = 0;
                rect2.Y = 96;
                g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                // The cells at x 64 and 96 each receive source (16,48) first, then a layer from
                // (192,0) for i 0 or from (192,96) for i 1.
                for (int i = 0; i < 2; i++)
                {
                    rect1.X = 64 + i * 32;
                    rect2.X = 16;
                    rect2.Y = 48;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect2.X = 192;
                    rect2.Y = i * 96;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                }
                // 右側
                for (int i = 0; i < 6; i++)
                {
                    // Each pass fills a pair of cells 32 apart, with sources 192 apart. For i 0
                    // and 1, the pairs at x 128/160 and 192/224 in row 0 come from source x
                    // 256/448.
                    rect1.X = 128 + i * 64;
                    rect2.X = 256;
                    rect2.Y = (i % 2) * 96;
                    // Destination x wraps past 256 into row 32, and the source moves down 192. For
                    // example, i 4 gives 384−256=128, so cells (128,32) and (160,32) come from
                    // (256,192) and (448,192).
                    if (rect1.X >= 256)
                    {
                        rect1.X -= 256;
                        rect1.Y = 32;
                        rect2.Y += 192;
                    }
                    // For i 2 and 3 the source x is 0 instead: i 2 draws (0,32) from (0,192) and
                    // (32,32) from (192,192).
                    if (i == 2 || i == 3)
                        rect2.X = 0;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect1.X += 32;
                    rect2.X += 192;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>地面タイルを書きます</summary>
        /// <param name="g">書き込み対象のGraphics</param>
        static void DrawGroundTile(Graphics g)
        {
            string filename = CurrentProject.GetTilesetImageFilename(TilesetKind.A, 2);
            if (!File.Exists(filename))
                return;

            using (Image image = Image.FromFile(filename))
            {
                // TileA2 fills rows y 64–191: four rows of three groups, where each group is three
                // cells 96 pixels wide taken from a source block 192 wide and 96 tall.
                Rectangle rect1 = new Rectangle(0, 64, 32, 32);
                Rectangle rect2 = new Rectangle(0, 0, 32, 32);
                // For y 1 and x 1, cell (96,96) is copied from source (192,96).
                for (int y = 0; y < 4; y++)
                {
                    int rect1Y = 0x40 + y * 32;
                    int rect2Y = y * 96;
                    for (int x = 0; x < 3; x++)
                    {
                        int rect1X = x * 96;
                        int rect2X = x * 192;
                        rect1.X = rect1X;
                        rect1.Y = rect1Y;
                        rect2.X = rect2X;
                        rect2.Y = rect2Y;
                        g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                        for (int i = 0; i < 2; i++)
                        {
                            // The next two cells each receive source (+16,+48) first, then a layer
                            // 64 or 128 to the right. For y 1 and x 1, cell (128,96) gets
                            // (208,144) and then (256,96), and cell (160,96) gets (208,144) and
                            // then (320,96).
                            rect1.X = rect1X + (i + 1) * 32;
                            rect2.X = rect2X + 16;
                            rect2.Y = rect2Y + 48;
                            g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);

                            rect2.X = rect2X + (i + 1) * 64;
                            rect2.Y = rect2Y;
                            g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                        }
                    }
                }
            }
        }

        /// <summary>建物タイルを書きます</summary>
        /// <param name="g">書き込み対象のGraphics</param>
        static void DrawBuildingTile(Graphics g)
        {
            string filename = CurrentProject.GetTilesetImageFilename(TilesetKind.A, 3);
            if (!File.Exists(filename))
                return;

            using (Image image = Image.FromFile(filename))
            {
                // TileA3 fills rows y 192–319. The rectangles are 16×16 because each 32×32 cell is
                // built from four quarters.
                Rectangle rect1 = new Rectangle(0, 0, 16, 16);
                Rectangle rect2 = new Rectangle(0, 0, 16, 16);

                // There are 32 cells, eight per row and four rows, and each comes from a 64×64
                // source block. For i 9, the block at (64,64) feeds the cell at (32,224).
                for (int i = 0; i < 32; i++)
                {
                    int rect1X = (i % 8) * 32;
                    int rect1Y = 0xc0 + (i / 8) * 32;
                    int rect2X = (i % 8) * 64;
                    int rect2Y = (i / 8) * 64;

                    rect1.X = rect1X;
                    rect1.Y = rect1Y;
                    rect2.X = rect2X;
                    rect2.Y = rect2Y;
                    // The four quarters come from the corners of the source block at offsets
                    // (0,0), (48,0), (0,48) and (48,48). For i 9 this gives (32,224)←(64,64),
                    // (48,224)←(112,64), (32,240)←(64,112) and (48,240)←(112,112).
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect1.X += 16;
                    rect2.X += 48;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect1.X -= 16;
                    rect1.Y += 16;
                    rect2.X -= 48;
                    rect2.Y += 48;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect1.X += 16;
                    rect2.X += 48;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>壁タイルを書きます</summary>
        /// <param name="g">書き込み対象のGraphics</param>
        static void DrawWallTile(Graphics g)
        {
            string filename = CurrentProject.GetTilesetImageFilename(TilesetKind.A, 4);
            if (!File.Exists(filename))
                return;

            using (Image image = Image.FromFile(filename))
            {
                Rectangle rect1 = new Rectangle(0, 0, 32, 32);
                Rectangle rect2 = new Rectangle(0, 0, 32, 32);
                // TileA4 fills rows y 320–511: 24 cells in three rows of eight. Each row is 64
                // high on the canvas and 160 high in the source.
                for (int i = 0; i < 24; i++)
                {
                    int rect1X = (i % 8) * 32;
                    int rect1Y = 0x140 + (i / 8) * 64;
                    int rect2X = (i % 8) * 64;
                    int rect2Y = (i / 8) * 160;

                    // The size is set back to 32×32 on each pass, because the previous pass ended
                    // with 16×16 rectangles.
                    rect1.Size = new Size(32, 32);
                    rect2.Size = rect1.Size;

                    rect1.X = rect1X;
                    rect1.Y = rect1Y;
                    rect2.X = rect2X;
                    rect2.Y = rect2Y;
                    // The upper 32×32 of each cell is copied straight from the top-left of its
                    // source block. For i 8 this gives (0,384)←(0,160).
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    // The lower 32×32 is built from four 16×16 corners of the source area 96
                    // lower. For i 8 this gives (0,416)←(0,256), (16,416)←(48,256),
                    // (0,432)←(0,304) and (16,432)←(48,304).
                    rect1.Size = new Size(16, 16);
                    rect2.Size = rect1.Size;
                    rect1.Y += 32;
                    rect2.Y += 96;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect1.X += 16;
                    rect2.X += 48;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect1.X -= 16;
                    rect1.Y += 16;
                    rect2.X -= 48;
                    rect2.Y += 48;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                    rect1.X += 16;
                    rect2.X += 48;
                    g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>床タイルを書きます</summary>
        /// <param name="g">書き込み対象のGraphics</param>
        static void DrawFloorTile(Graphics g)
        {
            string filename = CurrentProject.GetTilesetImageFilename(TilesetKind.A, 5);
            if (!File.Exists(filename))
                return;

            using (Image image = Image.FromFile(filename))
            {
                // TileA5 is copied whole from its top-left 256×512 area into the lower half of the
                // canvas.
                Rectangle rect1 = new Rectangle(0, 512, 256, 512);
                Rectangle rect2 = new Rectangle(0, 0, 256, 512);
                g.DrawImage(image, rect1, rect2, GraphicsUnit.Pixel);
            }
        }
        #endregion

        #region Tilesetファイル書き込み

        /// <summary>
        /// ヘッダ部分を書き込みます
        /// </summary>
        /// <param name="fs">保存対象のファイルストリーム</param>
        static void DumpHeader(FileStream fs)
        {
            // Encoding.ASCII keeps each character below 0x80 as one byte, so the escaped bytes are
            // written exactly as they appear in the literal.
            byte[] header = Encoding.ASCII.GetBytes("\x04\x08o:\x11RPG::Tileset");
            fs.Write(header, 0, header.GetLength(0));
            // Must match the number of instance variables Save dumps after it, which are
            // @passages, @terrain_tags and @version.
            fs.WriteByte(Marshal.RPG_Tileset_InstanceVariables);
        }

        /// <summary>
        /// バージョン情報を書き込みます
        /// </summary>
        /// <param name="fs">保存対象のファイルストリーム</param>
        static void DumpTilesetVersion(FileStream fs)
        {
            Marshal.DumpSymbol(fs, "@version");
            Marshal.DumpFixnum(fs, CurrentProject.TilesetVersionInt);
        }

        /// <summary>
        /// 通行情報を書き込みます
        /// </summary>
        /// <param name="fs">保存対象のファイルストリーム</param>
        static void DumpPassageTable(FileStream fs)
        {
            // The symbols "RPG::Tileset" and "@passages" come first, so "Table" here is the third
            // symbol; DumpTerrainTagTable later refers back to it by that position.
            Marshal.DumpSymbol(fs, "@passages");
            Marshal.DumpChar(fs, 'u');
            Marshal.DumpSymbol(fs, "Table");

            DumpTilesetTableHeader(fs);

            // Holds 8192 two-byte slots. Only the first byte of each slot is set, and the second
            // stays 0. A new array is already zeroed, so Array.Clear changes nothing.
            byte[] values = new byte[0x4000];
            Tileset info = null;
            int start = 0;
            Array.Clear(values, 0, values.GetLength(0));
            // B, C, D and E start at slots 0, 256, 512 and 768. For example, tile 5 of C lands in
            // slot 261, which is byte 522.
            for (int j = 0; j < 4; j++)
            {
                switch (j)
                {
                    case 0: info = CurrentProject.TilesetInfo[TilesetKind.B];
                        break;
                    case 1: info = CurrentProject.TilesetInfo[TilesetKind.C];
                        break;
                    case 2: info = CurrentProject.TilesetInfo[TilesetKind.D];
                        break;
                    case 3: info = CurrentProject.TilesetInfo[TilesetKind.E];
                        break;
                }
                start = j * 0x100;
                for (int i = 0; i < Tileset.TileInfoTableSize; i++)
                    values[(start + i) * 2] = (byte)info.TileInfos[i].Passage;
            }

            // Aセット書込み
            info = CurrentProject.TilesetInfo[TilesetKind.A];
            // A starts at slot 1536, and A's TileInfos 128 to 255 fill slots 1536 to 1663. For
            // example, TileInfos[130] goes to byte 3076. LoadPassage reads these same offsets.
            start = 0x300 * 2;
            for (int i = 0; i < 128; i++)
                values[(start + i) * 2] = (byte)info.TileInfos[i + 128].Passage;

            fs.Write(values, 0, values.GetLength(0));
        }

        /// <summary>Tileset用テーブルのヘッダ部分を書き込みます</summary>
        /// <param name="fs">ファイルストリーム</param>
        static void DumpTilesetTableHeader(FileStream fs)
        {
            // Both tables use this same header, written after the class reference. LoadPassage and
            // LoadTerrainTag skip a fixed count of bytes over the class reference and this header,
            // so its length must not change.
            Marshal.DumpShortWithLength(fs, 16404);
            Marshal.DumpInt(fs, 1);
            Marshal.DumpInt(fs, Marshal.TableSize);
            Marshal.DumpInt(fs, 1);
            Marshal.DumpInt(fs, 1);
            Marshal.DumpInt(fs, Marshal.TableSize);
        }

        /// <summary>
        /// 指定されたバイト列を指定されたバイトで埋めます
        /// </summary>
        /// <param name="values">バイト列</param>
        /// <param name="n">埋めるバイト</param>
        /// <param name="offset">開始位置</param>
        /// <param name="length">長さ</param>
        static void SetBytes(byte[] values, byte n, int offset, int length)
        {
            // Writes n into values[offset] through values[offset+length−1]; if that range passes
            // the end of the array, an IndexOutOfRangeException is thrown.
            for (int i = 0; i < length; i++)
                values[offset + i] = n;
        }

        static void DumpTerrainTagTable(FileStream fs)
        {
            // Unlike DumpPassageTable, the class name is not written again: the ';' and the byte
            // below point back to the "Table" symbol already written.
            Marshal.DumpSymbol(fs, "@terrain_tags");
            Marshal.DumpChar(fs, 'u');
            Marshal.DumpChar(fs, ';');
            // After ';', this byte is the Fixnum 2: a link back to the third symbol in the file,
            // Table, which DumpPassageTable wrote after RPG::Tileset and @passages.
            fs.WriteByte(7);
            CurrentProject.DumpTilesetTableHeader(fs);

            // Uses the same slot layout as the passage table for B to E and for A's second half,
            // so the loaders can use one set of offsets for both tables.
            byte[] values = new byte[0x4000];
            Tileset info = null;
            int start = 0;
            Array.Clear(values, 0, values.GetLength(0));
            for (int j = 0; j < 4; j++)
            {
                switch (j)
                {
                    case 0: info = CurrentProject.TilesetInfo[TilesetKind.B];
                        break;
                    case 1: info = CurrentProject.TilesetInfo[TilesetKind.C];
                        break;
                    case 2: info = CurrentProject.TilesetInfo[TilesetKind.D];
                        break;
                    case 3: info = CurrentProject.TilesetInfo[TilesetKind.E];
                        break;
                }
                start = j * 0x100;
                for (int i = 0; i < Tileset.TileInfoTableSize; i++)
                    values[(start + i) * 2] = (byte)info.TileInfos[i].TerrainTag;
            }

            // Aセット書込み
            info = CurrentProject.TilesetInfo[TilesetKind.A];
            start = 0x300 * 2;
            for (int i = 0; i < 128; i++)
                values[(start + i) * 2] = (byte)info.TileInfos[i + 128].TerrainTag;

            // TILE2
            start = 0x400 * 2;
            // Starting at slot 2048, each of A's TileInfos 0 to 127 is repeated into 48
            // consecutive slots. Entry 1 fills slots 2096 to 2143, and entry 127 ends at slot
            // 8191, the last slot of the array.
            for (int i = 0; i < 128; i++)
            {
                byte tag = (byte)info.TileInfos[i].TerrainTag;
                int point = start + i * 48;
                for (int j = 0; j < 48; j++)
                    values[(point + j) * 2] = tag;
            }

            fs.Write(values, 0, values.GetLength(0));
        }
        #endregion

        #region Tilesetファイル読込み

        /// <summary>
        /// 指定されたTilesetファイルを読み込んで、各種情報を設定します
        /// </summary>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadTilesetInfo()
        {
            // Returns false, leaving the defaults in place, when no project is open or
            // TilesetEx.rvdata is missing.
            if (!CurrentProject.IsValid())
                return false;

            string tilesetPath = Path.Combine(ProjectDataDirectory, TilesetRvdata);
            if (!File.Exists(tilesetPath))
                return false;

            bool loaded = true;
            FileStream fs = null;
            try
            {
                // FileMode.Open with no FileAccess argument asks for read-write access, so the
                // call fails with an IOException, caught below, if the file is read-only or
                // locked.
                fs = new FileStream(tilesetPath, FileMode.Open);
                loaded = CurrentProject.LoadTilesetMarshalFile(fs);
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so it must be caught first; both
                // cases return false.
                loaded = false;
            }
            catch (IOException)
            {
                loaded = false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return loaded;
        }

        /// <summary>
        /// Marshal.dumpされたTilesetファイルを読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadTilesetMarshalFile(FileStream fs)
        {
            // After the header check, the stream must be a run of ':'-prefixed symbols. Each
            // matching loader consumes its value, so that the next byte read is again ':'.
            if (!Marshal.CheckTilesetHeader(fs))
                return false;
            int b;
            while ((b = fs.ReadByte()) != -1)
            {
                bool isRecognize = false;
                if (Convert.ToChar(b) == ':')
                    isRecognize = RecognizeTilesetSymbol(fs, Marshal.LoadSymbol(fs));
                // Any byte other than ':', or any unknown symbol, stops the read with false.
                // Tables already read stay applied.
                if (!isRecognize)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 指定された記号を認識して、対応するデータを読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <param name="symbol">記号の名称</param>
        /// <returns>認識できたかどうか</returns>
        static bool RecognizeTilesetSymbol(FileStream fs, string symbol)
        {
            // Only these three instance variables are accepted, in any order; each handler returns
            // true after consuming its value.
            switch (symbol)
            {
                case "@passages":
                    return LoadPassage(fs);
                case "@terrain_tags":
                    return LoadTerrainTag(fs);
                case "@version":
                    return LoadVersion(fs);
            }
            return false;
        }

        /// <summary>
        /// 通行情報を読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadPassage(FileStream fs)
        {
            // Skips the 31 bytes between the symbol and the table data, which are the class
            // reference and the header from DumpTilesetTableHeader. The return value of Read is
            // not checked.
            byte[] header = new byte[31];
            fs.Read(header, 0, 31);

            byte[] values = new byte[0x4000];
            fs.Read(values, 0, values.GetLength(0));

            Tileset info = null;
            int start = 0;
            // Reads back the offsets used by DumpPassageTable: B to E from slots 0, 256, 512 and
            // 768, taking only the first byte of each two-byte slot.
            for (int j = 0; j < 4; j++)
            {
                switch (j)
                {
                    case 0: info = CurrentProject.TilesetInfo[TilesetKind.B];
                        break;
                    case 1: info = CurrentProject.TilesetInfo[TilesetKind.C];
                        break;
                    case 2: info = CurrentProject.TilesetInfo[TilesetKind.D];
                        break;
                    case 3: info = CurrentProject.TilesetInfo[TilesetKind.E];
                        break;
                }
                start = j * 0x100;
                for (int i = 0; i < Tileset.TileInfoTableSize; i++)
                    info.TileInfos[i].Passage = (PassageFlags)values[(start + i) * 2];
            }

            // Aセット読込み
            info = CurrentProject.TilesetInfo[TilesetKind.A];
            // A's TileInfos 128 to 255 are read from slots 1536 to 1663, and TileInfos 0 to 127
            // keep their values.
            start = 0x300 * 2;
            for (int i = 0; i < 128; i++)
                info.TileInfos[i + 128].Passage = (PassageFlags)values[(start + i) * 2];
            return true;
        }

        /// <summary>
        /// 地形情報を読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadTerrainTag(FileStream fs)
        {
            // Skips 26 bytes rather than 31, because this table refers to "Table" by a link after
            // ';' instead of spelling out the symbol again.
            byte[] header = new byte[26];
            fs.Read(header, 0, 26);

            byte[] values = new byte[0x4000];
            fs.Read(values, 0, values.GetLength(0));

            Tileset info = null;
            int start = 0;
            for (int j = 0; j < 4; j++)
            {
                switch (j)
                {
                    case 0: info = CurrentProject.TilesetInfo[TilesetKind.B];
                        break;
                    case 1: info = CurrentProject.TilesetInfo[TilesetKind.C];
                        break;
                    case 2: info = CurrentProject.TilesetInfo[TilesetKind.D];
                        break;
                    case 3: info = CurrentProject.TilesetInfo[TilesetKind.E];
                        break;
                }
                start = j * 0x100;
                for (int i = 0; i < Tileset.TileInfoTableSize; i++)
                    info.TileInfos[i].TerrainTag = values[(start + i) * 2];
            }

            // Aセット読込み
            info = CurrentProject.TilesetInfo[TilesetKind.A];
            start = 0x300 * 2;
            for (int i = 0; i < 128; i++)
                info.TileInfos[i + 128].TerrainTag = values[(start + i) * 2];

            // TILE2
            start = 0x400 * 2;
            // Of the 48 copies DumpTerrainTagTable writes for each of A's first 128 entries, only
            // the first is read: entry i comes from slot 2048 + 48·i.
            for (int i = 0; i < 128; i++)
                info.TileInfos[i].TerrainTag = values[(start + i * 48) * 2];

            return true;
        }

        /// <summary>
        /// バージョン情報を読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadVersion(FileStream fs)
        {
            // Skips one byte before the Fixnum; the version read is not compared with
            // TilesetVersionInt.
            fs.ReadByte();
            Marshal.LoadFixnum(fs);
            return true;
        }

        /// <summary>
        /// System.rvdataファイルを読み込んで、システム通行情報を取得します
        /// </summary>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadSystemPassageInfo()
        {
            // Returns false when no project is open or System.rvdata is missing, and SystemPassage
            // then keeps its defaults.
            if (!CurrentProject.IsValid())
                return false;

            string systemPath = Path.Combine(ProjectDataDirectory, SystemRvdata);
            if (!File.Exists(systemPath))
                return false;

            bool loaded = true;
            FileStream fs = null;
            try
            {
                fs = new FileStream(systemPath, FileMode.Open);
                loaded = CurrentProject.LoadSystemMarshalFile(fs);
            }
            catch (FileNotFoundException)
            {
                loaded = false;
            }
            catch (IOException)
            {
                loaded = false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return loaded;
        }

        /// <summary>
        /// Marshal.dumpされたSystemファイルを読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadSystemMarshalFile(FileStream fs)
        {
            // Unlike the tileset reader, this one scans byte by byte: bytes other than ':' are
            // skipped, and reading stops at the first symbol it recognizes.
            if (!Marshal.CheckSystemHeader(fs))
                return false;
            int b;
            while ((b = fs.ReadByte()) != -1)
            {
                bool isRecognize = false;
                if (Convert.ToChar(b) == ':')
                    isRecognize = RecognizeSystemSymbol(fs, Marshal.LoadSymbol(fs));
                // Succeeds as soon as @passages has been loaded. Reaching the end of the stream
                // without finding it returns false.
                if (isRecognize)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 指定された System.rvdataの記号を認識して、対応するデータを読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <param name="symbol">記号の名称</param>
        /// <returns>認識できたかどうか</returns>
        static bool RecognizeSystemSymbol(FileStream fs, string symbol)
        {
            // Any other symbol returns false, so the scan moves on to the next byte.
            return (symbol == "@passages" && LoadSystemPassage(fs));
        }

        /// <summary>
        /// システム通行情報を読み込みます
        /// </summary>
        /// <param name="fs">読み込み対象のファイルストリーム</param>
        /// <returns>読み込めたかどうか</returns>
        static bool LoadSystemPassage(FileStream fs)
        {
            // Skips the same 31 bytes as LoadPassage, and then reads the table with the same slot
            // layout into SystemPassage instead of Passage.
            byte[] header = new byte[31];
            fs.Read(header, 0, 31);

            byte[] values = new byte[0x4000];
            fs.Read(values, 0, values.GetLength(0));

            Tileset info = null;
            int start = 0;
            for (int j = 0; j < 4; j++)
            {
                switch (j)
                {
                    case 0: info = CurrentProject.TilesetInfo[TilesetKind.B];
                        break;
                    case 1: info = CurrentProject.TilesetInfo[TilesetKind.C];
                        break;
                    case 2: info = CurrentProject.TilesetInfo[TilesetKind.D];
                        break;
                    case 3: info = CurrentProject.TilesetInfo[TilesetKind.E];
                        break;
                }
                start = j * 0x100;
                for (int i = 0; i < Tileset.TileInfoTableSize; i++)
                    info.TileInfos[i].SystemPassage = (SystemPassageFlags)values[(start + i) * 2];
            }

            // Aセット読込み
            info = CurrentProject.TilesetInfo[TilesetKind.A];
            // As in LoadPassage, only A's TileInfos 128 to 255 are filled, from slots 1536 to
            // 1663.
            start = 0x300 * 2;

            for (int i = 0; i < 128; i++)
                info.TileInfos[i + 128].SystemPassage = (SystemPassageFlags)values[(start + i) * 2];
            return true;
        }
        #endregion
    }
}
