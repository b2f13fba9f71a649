namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool {
	/// <summary>
	/// タイルセットの種類を表す列挙型です。
	/// </summary>
	public enum TilesetKind {
		/// <summary>
		/// タイルセットAです。
		/// </summary>
		A,
		/// <summary>
		/// タイルセットBです。
		/// </summary>
		B,
		/// <summary>
		/// タイルセットCです。
		/// </summary>
		C,
		/// <summary>
		/// タイルセットDです。
		/// </summary>
		D,
		/// <summary>
		/// タイルセットEです。
		/// </summary>
		E
	}//enum
}//namespace
