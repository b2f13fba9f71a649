/*
 * Groups fixed settings for the tool: VX looks up editor, RTP and base-location paths in the
 * Windows registry, Hatch holds a hatch color and style, and Icon holds shared drawing attributes.
 * Each VX lookup caches its result in a static field after the first successful read. Icon's
 * attributes stay null until InitializeTransMatrix is called, so that call must come before any
 * drawing that uses them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool
{
	internal sealed class SystemData
	{
		public sealed class VX
		{
			public const string Filter = "RPGVX プロジェクト (*.rvproj)|*.rvproj";

			public const string IniFile    = "Game.ini";
			public const string IniSection = "Game";
			public const string IniTitleKey= "Title";
			public const string IniRTPKey  = "RTP";

			public const string VXPathKey = @"SOFTWARE\Enterbrain\RPGVX";
			public const string VXPathValue = "ApplicationPath";
			public const string VXEditorName = "RPGVX.exe";

			public const string RTPPathKey  = @"SOFTWARE\Enterbrain\RGSS2\RTP";
			public const string RTPPathValue = "RPGVX";

			public const string BaseLocationKey = @"Software\Enterbrain\RPGVX";
			public const string BaseLocationValue = "BaseLocation";

			/// <summary>
			/// Each cache stays null until a lookup finds a value; a missing key or value is not
			/// cached, so later calls read the registry again.
			/// </summary>
			static string VXEditorPath = null;
			static string RTPPath = null;
			static string BaseLocationPath = null;

			public static string GetVXPath()
			{
				if (VXEditorPath != null)
					return VXEditorPath;

				RegistryKey mainKey = Registry.LocalMachine.OpenSubKey(VXPathKey, false);

				if (mainKey == null)
					return null;

				VXEditorPath = (string)mainKey.GetValue(VXPathValue);
				mainKey.Close();

				// Only a found install folder gets the executable name appended, e.g. folder D:\VX
				// becomes D:\VX\RPGVX.exe.
				if (VXEditorPath != null)
					VXEditorPath = System.IO.Path.Combine(VXEditorPath, VXEditorName);

				return VXEditorPath;
			}

			public static string GetRTPPath()
			{
				if (RTPPath != null)
					return RTPPath;

				RegistryKey mainKey = Registry.LocalMachine.OpenSubKey(RTPPathKey, false);

				if (mainKey == null)
					return null;

				RTPPath = (string)mainKey.GetValue(RTPPathValue);
				mainKey.Close();

				return RTPPath;
			}

			public static string GetBaseLocationPath()
			{
				if (BaseLocationPath != null)
					return BaseLocationPath;

				// Unlike the other two lookups, this one reads the current user's hive rather than
				// the local machine's.
				RegistryKey mainKey = Registry.CurrentUser.OpenSubKey(BaseLocationKey, false);

				if (mainKey == null)
					return null;

				BaseLocationPath = (string)mainKey.GetValue(BaseLocationValue);
				mainKey.Close();

				return BaseLocationPath;
			}
		}

		public sealed class Hatch
		{
			public static readonly Color Color = Color.FromArgb(255, 0, 0, 128);

			public const HatchStyle Style = HatchStyle.LargeCheckerBoard;
		}

		public sealed class Icon
		{
			static ColorMatrix _transMatrix = null;

			public static ColorMatrix TransMatrix
			{
				set { _transMatrix = value; }
				get { return _transMatrix; }
			}

			static ImageAttributes _defaultImageAttribute = null;

			public static ImageAttributes DefaultImageAttribute
			{
				set { _defaultImageAttribute = value; }
				get { return _defaultImageAttribute; }
			}

			static ImageAttributes _transImageAttribute = null;

			public static ImageAttributes TransImageAttribute
			{
				set { _transImageAttribute = value; }
				get { return _transImageAttribute; }
			}

			/// <summary>
			/// Rebuilds all three objects on every call, replacing any set through the property
			/// setters.
			/// </summary>
			public static void InitializeTransMatrix()
			{
				TransMatrix = new ColorMatrix();
				TransMatrix.Matrix00 = 1.0f; TransMatrix.Matrix11 = 1.0f; TransMatrix.Matrix22 = 1.0f;
				// Matrix33 scales alpha to 0.7, so images drawn with TransImageAttribute keep
				// their colors at 70% opacity; DefaultImageAttribute has no matrix and draws
				// images unchanged.
				TransMatrix.Matrix33 = 0.7f; TransMatrix.Matrix44 = 1.0f;

				DefaultImageAttribute = new ImageAttributes();

				TransImageAttribute = new ImageAttributes();
				TransImageAttribute.SetColorMatrix(TransMatrix);
			}

		}

	
	}
}
