namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data {
	/// <summary>
	/// タイルセットを表します。
	/// </summary>
	public class Tileset {
		/// <summary>
		/// タイル情報テーブルのサイズを表す定数です。
		/// </summary>
		public const int TileInfoTableSize = 256;

		/// <summary>
		/// タイルセットの種類を格納するフィールドです。
		/// </summary>
		private TilesetKind _kind;

		/// <summary>
		/// タイル情報のテーブルを格納するフィールドです。
		/// </summary>
		private TileInfo[] _tileInfos;

		/// <summary>
		/// タイルセットの種類を取得または設定します。
		/// </summary>
		public TilesetKind Kind {
			get {
				return _kind;
			}
			set {
				_kind = value;
			}
		}

		/// <summary>
		/// タイル情報テーブルを取得または設定します。
		/// </summary>
		internal TileInfo[] TileInfos {
			get {
				return _tileInfos;
			}
			set {
				_tileInfos = value;
			}
		}

		/// <summary>
		/// タイルセットの種類を指定して、新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="kind">
		/// タイルセットの種類。
		/// </param>
		public Tileset(TilesetKind kind) {
			Kind = kind;
			TileInfos = new TileInfo[TileInfoTableSize];

			ClearTileInfoTable();
		}

		/// <summary>
		/// タイル情報テーブルを初期化します。
		/// </summary>
		public void ClearTileInfoTable() {
			int baseTileId;

			// Each kind gets a contiguous block of 256 ids: B starts at 0, C at 256, D at 512, E
			// at 768.
			switch( Kind ) {
				case TilesetKind.C: baseTileId = TileInfoTableSize; break;
				case TilesetKind.D: baseTileId = 512; break;
				case TilesetKind.E: baseTileId = 768; break;
				default: baseTileId = 0; break;
			}//switch

			for( int i = 0; i < TileInfoTableSize; i++ ) {
				int tileId = baseTileId + i;

				if( Kind == TilesetKind.A ) {
					// For kind A, the first 128 entries are spaced 48 apart from 2048, so entry 1
					// gets 2096. The rest are offset by 1408, so entry 128 gets 1536.
					if( i < 128 )
						tileId = 2048 + i * 48;
					else
						tileId += 1408;
				}//if

				// Every slot is replaced with a new entry, discarding any earlier flags.
				TileInfos[i] = new TileInfo( tileId );
			}//for
		}//method
	}//class
}//namespace
