/*
 * Application entry point. It loads the settings and sets up the translucent icon matrix, and
 * refuses to start when RPGVX is not installed. It then reopens the previously open project when
 * that project is still valid, runs the main window, and saves the settings once the window has
 * closed.
 */
using System;
using System.Windows.Forms;
using TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Forms;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool
{
	/// <summary>
	/// アプリケーションの開始点を持つクラス
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			Settings.Load();
			SystemData.Icon.InitializeTransMatrix();

			//RPGVX がなければ RTP の画像も読めないので起動しない
			if (!Settings.CheckInstalledRPGVX())
			{
				MessageBox.Show("RPGVX がインストールされていないため、起動できません。",
					MainForm.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			//前回開いていたプロジェクトを開き直す
			CurrentProject.Initialize();
			if (CurrentProject.IsValid())
				CurrentProject.Load();

			Application.Run(new MainForm());

			// This runs after Run returns, so the window state and bounds written in
			// MainForm.OnFormClosed are included in the save.
			Settings.Save();
		}
	}
}
