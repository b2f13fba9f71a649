/*
 * Keeps the application's settings as static state: the background hatch style and color, the main
 * form bounds and window state, and the opened project path. Load first resets every value to its
 * default through Initialize, then streams the settings XML and passes each element to
 * ReadElement, which fills in only the values it recognizes. Save writes the same values to a
 * temporary file and copies it over the real file only when no IOException occurred.
 * DrawHatchImage paints the hatch pattern at 32 x 32 and scales it up into the background tile.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool
{
	/// <summary>
	/// 設定情報を取り扱う中核クラス
	/// </summary>
	internal sealed class Settings
	{
		/// <summary>
		/// バージョン文字列に追加されるリビジョン文字列
		/// </summary>
		public const string AppendVersion = "";

		/// <summary>
		/// 設定 XML ドキュメントのバージョン番号
		/// </summary>
		public const string XmlVersion = "1";

		/// <summary>
		/// ヘルプ HTML ファイルの名前.
		/// </summary>
		private const string HelpFileName = "VXTilesetTool.chm";

		/// <summary>
		/// 説明ファイルの名前
		/// </summary>
		private const string ReadmeFileName = "Readme.txt";

		/// <summary>
		/// 設定ファイルが含まれているディレクトリの名前
		/// </summary>
		private const string SettingDirectoryName = "settings";

		/// <summary>
		/// 設定ファイルの名前
		/// </summary>
		private const string SettingFileName = "Settings.xml";

		/// <summary>
		/// 一時データファイルの名前
		/// </summary>
		private const string SettingTempFileName = "Settings.$$$";

		/// <summary>
		/// HelpFileName フィールドの絶対パスを取得します。
		/// </summary>
		public static string HelpFilePath
		{
			// Paths are built from Application.StartupPath, the executable's folder, so they do
			// not depend on the current working directory.
			get{ return Path.Combine(Application.StartupPath, HelpFileName); }
		}

		/// <summary>
		/// ReadmeFileName フィールドの絶対パスを取得します。
		/// </summary>
		public static string ReadmeFilePath
		{
			get{ return Path.Combine(Application.StartupPath, ReadmeFileName); }
		}

		/// <summary>
		/// 設定ファイルが含まれているディレクトリの絶対パスを取得します。
		/// </summary>
		public static string SettingFileDirectory
		{
			get{ return Path.Combine(Application.StartupPath, SettingDirectoryName); }
		}

		/// <summary>
		/// 設定ファイルの絶対パスを取得します。
		/// </summary>
		public static string SettingFilePath
		{
			// The settings file sits in a subfolder, which Save creates if it is absent.
			get{ return Path.Combine(SettingFileDirectory, SettingFileName); }
		}

		/// <summary>
		/// 一時データファイルの絶対パスを取得します。
		/// </summary>
		public static string SettingTempFilePath
		{
			// The temporary file is kept in the same folder as the real file, and Save copies it
			// over the real file.
			get{ return Path.Combine(SettingFileDirectory, SettingTempFileName); }
		}

		//-----
		/// <summary>
		/// メインウィンドウ背景チェック柄
		/// </summary>
		private static HatchStyle _backgroundHatchStyle;

		/// <summary>
		/// メインウィンドウのチェック柄のパターン
		/// </summary>
		public static HatchStyle BackgroundHatchStyle
		{
			get{ return _backgroundHatchStyle; }
			set{ _backgroundHatchStyle = value; }
		}

		//-----
		/// <summary>
		/// メインウィンドウ背景チェック柄の色
		/// </summary>
		private static Color _backgroundHatchColor;

		/// <summary>
		/// メインウィンドウ背景チェック柄の色
		/// </summary>
		public static Color BackgroundHatchColor
		{
			get{ return _backgroundHatchColor; }
			set{ _backgroundHatchColor = value; }
		}

		//-----
		/// <summary>
		/// メインフォームの矩形領域
		/// </summary>
		private static Rectangle _mainFormBounds;

		/// <summary>
		/// メインフォームの矩形領域
		/// </summary>
		public static Rectangle MainFormBounds
		{
			get{ return _mainFormBounds; }
			set{ _mainFormBounds = value; }
		}

		//-----
		/// <summary>
		/// メインフォームのウィンドウの状態
		/// </summary>
		private static FormWindowState _mainFormState;

		/// <summary>
		/// メインフォームの状態
		/// </summary>
		public static FormWindowState MainFormState
		{
			get{ return _mainFormState; }
			set{ _mainFormState = value; }
		}

		//-----
		/// <summary>
		/// 開いているプロジェクトのパス
		/// </summary>
		private static string _openedProject;

		/// <summary>
		/// 開いているプロジェクトのパス
		/// </summary>
		public static string OpenedProject
		{
			get{ return _openedProject; }
			set{ _openedProject = value; }
		}

		//========

		/// <summary>
		/// 設定情報を既定値に初期化します。
		/// </summary>
		public static void Initialize()
		{
			//----
			BackgroundHatchStyle = SystemData.Hatch.Style;
			// Load calls Initialize first, so any value the file lacks keeps these defaults.
			BackgroundHatchColor = SystemData.Hatch.Color;

			//----
			MainFormBounds = new System.Drawing.Rectangle();
			// The bounds default to a zero-size rectangle until the file supplies MainForm bounds.
			MainFormState = FormWindowState.Normal;

			//-----
			OpenedProject = "";
		}

		/// <summary>
		/// RPGVX、もしくはRPGVX Liteがインストールされているかどうかを取得します。
		/// </summary>
		/// <returns>
		/// RPGVXがインストールされていれば true、されていなければ false
		/// </returns>
		public static bool CheckInstalledRPGVX()
		{
			// A null path and a path to a file that does not exist both count as not installed.
			string vxPath = SystemData.VX.GetVXPath();

			//----
			if(vxPath == null || !File.Exists(vxPath))
			{
				return false;
			}

			//----
			return true;
		}

		/// <summary>
		/// バージョン文字列を取得します。
		/// </summary>
		/// <remarks>
		/// 出力例:1.0.3
		/// </remarks>
		public static string GetVersionString()
		{
			Regex regex = new Regex(@"(?<M>\d+)\.(?<m>\d+)\.(?<r>\d+)");

			//----
			string s = Application.ProductVersion;
			return regex.Match( s ).Result("${M}.${m}.${r}") + AppendVersion;
		}

		/// <summary>
		/// メインウィンドウの背景のハッチ付き画像を作成します。
		/// </summary>
		/// <param name="style">ハッチパターン</param>
		/// <param name="foreColor">描画色</param>
		public static Image CreateHatchImage( HatchStyle style, Color foreColor )
		{
			// The caller owns the returned bitmap and must dispose it.
			Image img = new Bitmap(64, 64);
			DrawHatchImage(img, style, foreColor);

			return img;
		}

		/// <summary>
		/// メインウィンドウの背景のハッチ付き画像を作成します。
		/// </summary>
		public static Image CreateHatchImage()
		{
			return CreateHatchImage(BackgroundHatchStyle, BackgroundHatchColor);
		}

		/// <summary>
		/// メインウィンドウの背景に使う画像を生成します。
		/// </summary>
		/// <param name="img">予め大きさが 64 x 64 px の Image オブジェクトを指定してください。</param>
		/// <param name="style">ハッチパターン</param>
		/// <param name="foreColor">描画色</param>
		/// <exception cref="ArgumentNullException">img が null です。</exception>
		public static void DrawHatchImage( Image img, HatchStyle style, Color foreColor )
		{
			// The hatch background keeps the alpha and halves each RGB channel with integer
			// division, so (255, 201, 100, 50) becomes (255, 100, 50, 25).
			Color backgroundColor = Color.FromArgb(
				foreColor.A,
				(foreColor.R / 2),
				(foreColor.G / 2),
				(foreColor.B / 2)
				);

			//----
			using(Image tmpImg = new Bitmap(32, 32))
			{
				using(Graphics graphics = Graphics.FromImage(tmpImg))
				{
					using(HatchBrush brush = new HatchBrush(style, foreColor, backgroundColor))
					{
						Rectangle r = new Rectangle(0, 0, 32, 32);
						graphics.FillRectangle(brush, r);
					}
				}

				//-----
				using(Graphics g = Graphics.FromImage(img))
				{
					Rectangle srcRect = new Rectangle(0, 0, 32, 32);	//ここは32
					Rectangle destRect = new Rectangle(0, 0, 65, 65);
					// Nearest-neighbor sampling turns each source pixel into a sharp block instead
					// of blending it with its neighbors.
					g.InterpolationMode = InterpolationMode.NearestNeighbor;
					g.DrawImage(tmpImg, destRect, srcRect, GraphicsUnit.Pixel);
				}
			}
		}

		/// <summary>
		/// 設定情報をファイルから読み込みます。
		/// </summary>
		public static void Load()
		{
			//----
			Initialize();

			//-----
			string path = SettingFilePath;

			//----
			if(!File.Exists(path))
			{
				return;
			}

			//----
			XmlTextReader reader = null;

			//----
			try
			{
				reader = new XmlTextReader( new StreamReader(path, Encoding.UTF8) );
				// Every element at any depth goes to ReadElement, so the Settings and Bounds
				// wrappers have no effect and the nested MainForm element is still found.
				while(reader.Read())
				{
					if( reader.NodeType == XmlNodeType.Element )
					{
						ReadElement(reader);
					}
				}
			}
			catch(IOException)
			{
			}
			catch(XmlException)
			{
			}
			finally
			{
				// An IO or XML error stops the read; values read before the error stay set and the
				// rest keep their defaults.
				if(reader != null)
				{
					reader.Close();
				}
			}
		}

		/// <summary>
		/// 要素を読み込みます。
		/// </summary>
		private static void ReadElement(XmlTextReader reader)
		{
			//----
			try
			{
				//----
				switch( reader.LocalName )
				{
				//----
				case "BackgroundHatch":
					// A missing attribute makes GetAttribute return null, which raises the
					// ArgumentNullException caught below; a value assigned earlier in this element
					// stays set.
					BackgroundHatchStyle = (HatchStyle)Enum.Parse(
						typeof(HatchStyle),
						reader.GetAttribute("style")
						);
					// The color is stored as the signed ToArgb integer, so opaque white is written
					// and read back as -1.
					BackgroundHatchColor = Color.FromArgb(
						int.Parse(
							reader.GetAttribute("color")
							)
						);
					break;

				//----
				case "OpenedProject":
					// GetAttribute returns null when the attribute is absent, and the code then
					// sets the same empty string that Initialize uses.
					OpenedProject = reader.GetAttribute("path");
					if( OpenedProject == null )
					{
						OpenedProject = "";
					}
					break;

				//----
				case "MainForm":
					// All four attributes are parsed before the rectangle is assigned, so one
					// missing attribute leaves the previous bounds and state unchanged.
					MainFormBounds = new Rectangle(
						int.Parse( reader.GetAttribute("x") ),
						int.Parse( reader.GetAttribute("y") ),
						int.Parse( reader.GetAttribute("width") ),
						int.Parse( reader.GetAttribute("height") )
						);

					// The state is parsed after the bounds are assigned, so a missing state
					// attribute leaves the new bounds in place with the old state.
					MainFormState = (FormWindowState)Enum.Parse(
						typeof(FormWindowState),
						reader.GetAttribute("state")
						);
					break;
				}
			}
			catch(ArgumentNullException)	//属性値が指定されていない場合や、要素に属性が見つからない場合
			{
			}
		}

		/// <summary>
		/// 設定情報をファイルに保存します。
		/// </summary>
		public static void Save()
		{
			string temp = SettingTempFilePath;
			string path = SettingFilePath;
			// The flag goes false only on an IOException, and it decides whether the temporary
			// file replaces the real one.
			bool isSucceededSaving = true;

			//----
			XmlTextWriter writer = null;

			//----
			try
			{
				//-----
				if(!Directory.Exists(SettingFileDirectory))
				{
					// The folder must exist before the writer can create the temporary file inside
					// it.
					Directory.CreateDirectory(SettingFileDirectory);
				}

				//----
				writer = new XmlTextWriter(temp, Encoding.UTF8);
				// The writer has already created or overwritten the temporary file, so a failed
				// write never touches the real settings file.
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();

				//-----
				writer.WriteComment(" このファイルをエディタで編集しないでください。");

				//-----
				writer.WriteStartElement("Settings");

				//----
				writer.WriteStartElement("BackgroundHatch");
				writer.WriteAttributeString("style", BackgroundHatchStyle.ToString());
				writer.WriteAttributeString("color", BackgroundHatchColor.ToArgb().ToString());
				writer.WriteEndElement();

				//-----
				writer.WriteStartElement("OpenedProject");
				writer.WriteAttributeString("path", OpenedProject);
				writer.WriteEndElement();

				//----
				writer.WriteStartElement("Bounds");

				// MainForm is nested inside Bounds; Load still reads it because it handles
				// elements at every depth.
				writer.WriteStartElement("MainForm");
				writer.WriteAttributeString("x", MainFormBounds.X.ToString());
				writer.WriteAttributeString("y", MainFormBounds.Y.ToString());
				writer.WriteAttributeString("width", MainFormBounds.Width.ToString());
				writer.WriteAttributeString("height", MainFormBounds.Height.ToString());
				writer.WriteAttributeString("state", MainFormState.ToString());
				writer.WriteEndElement();

				// These two calls close Bounds and then Settings, in reverse order of opening.
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
			catch(IOException)
			{
				// Only IOException is handled here; other exceptions propagate after the finally
				// block closes the writer.
				isSucceededSaving = false;
			}
			finally
			{
				if(writer != null)
				{
					// Closing flushes the buffered output, so the temporary file is complete
					// before it is copied.
					writer.Close();
				}
			}

			//----
			if( isSucceededSaving )
			{
				// The real file is overwritten only after the whole temporary file was written,
				// and the temporary file is then removed.
				File.Copy(temp, path, true);
				File.Delete(temp);
			}
		}
	}
}
