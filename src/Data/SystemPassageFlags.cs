using System;

namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data {
	/// <summary>
	/// システムで使用される通行フラグを表します。
	/// </summary>
	[Flags]
	public enum SystemPassageFlags {
		/// <summary>
		/// キャラクターが通行できないことを示すビット値です。
		/// </summary>
		BlockCharacter = 0x01,

		/// <summary>
		/// 小型船が通行できないことを示すビット値です。
		/// </summary>
		BlockBoat = 0x02,

		/// <summary>
		/// 大型船が通行できないことを示すビット値です。
		/// </summary>
		BlockShip = 0x04,

		/// <summary>
		/// 飛行船が着陸できないことを示すビット値です。
		/// </summary>
		BlockPlane = 0x08,

		/// <summary>
		/// 重ね合わせて表示されることを示すビット値です。
		/// </summary>
		Overlay = 0x10,

		/// <summary>
		/// 茂みであることを表します。
		/// </summary>
		Bush = 0x40,

		/// <summary>
		/// カウンターであることを表します。
		/// </summary>
		Counter = 0x80,

		/// <summary>
		/// BlockCharacter, BlockBoat, BlockShip の論理和のビットパターンを表します。
		/// </summary>
		PassBlock = BlockCharacter | BlockBoat | BlockShip,

		/// <summary>
		/// BlockCharacter, BlockBoat, BlockShip, BlockPlaneのすべてのビットが
		/// 設定された値を表します。
		/// </summary>
		AllBlock = BlockCharacter | BlockBoat | BlockShip| BlockPlane
	}//enum
}//namespace
