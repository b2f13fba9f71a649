using System;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data {
	/// <summary>
	/// 通行フラグを表します。
	/// </summary>
	[Flags]
	public enum PassageFlags {
		/// <summary>
		/// 下方向の通行不可を指定します。
		/// </summary>
		Down = 0x01,

		/// <summary>
		/// 左方向の通行不可を指定します。
		/// </summary>
		Left = 0x02,

		/// <summary>
		/// 右方向の通行不可を指定します。
		/// </summary>
		Right = 0x04,

		/// <summary>
		/// 上方向の通行不可を指定します。
		/// </summary>
		Up = 0x08,

		/// <summary>
		/// 壁であることを指定します。
		/// </summary>
		Wall = 0x20,

		/// <summary>
		/// 通行フラグなしを表します。
		/// </summary>
		None = 0x80
	}//enum
}//namespace
