namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Forms {
	/// <summary>
	/// 編集モードを表す列挙型です。
	/// </summary>
	internal enum EditMode {
		/// <summary>
		/// 通行フラグの編集モード
		/// </summary>
		Passage,

		/// <summary>
		/// 地形タグの編集モード
		/// </summary>
		TerrainTag
	}//enum
}//namespace
