namespace TELSALIX.BELBEDOR.Tkool.VXTilesetTool.Data {
	/// <summary>
	/// タイル1つ分の情報を表します。
	/// </summary>
	public class TileInfo {
		/// <summary>
		/// タイルIDを格納するフィールドです。
		/// </summary>
		private int _tileId;

		/// <summary>
		/// 通行フラグを格納するフィールドです。
		/// </summary>
		private PassageFlags _passage;

		/// <summary>
		/// 地形タグを格納するフィールドです。
		/// </summary>
		private int _terrainTag;

		/// <summary>
		/// システムの通行フラグを格納するフィールドです。
		/// </summary>
		private SystemPassageFlags _systemPassage;

		/// <summary>
		/// タイルIDを取得します。
		/// </summary>
		public int TileId {
			get {
				return _tileId;
			}
		}

		/// <summary>
		/// 通行フラグを取得または設定します。
		/// </summary>
		public PassageFlags Passage {
			get {
				return _passage;
			}
			set {
				_passage = value;
			}
		}

		/// <summary>
		/// 地形タグを取得または設定します。
		/// </summary>
		public int TerrainTag {
			get {
				return _terrainTag;
			}
			set {
				_terrainTag = value;
			}
		}

		/// <summary>
		/// System.rvdata の通行フラグを取得または設定します。
		/// </summary>
		public SystemPassageFlags SystemPassage {
			get {
				return _systemPassage;
			}
			set {
				_systemPassage = value;
			}
		}

		/// <summary>
		/// タイルIDを指定して、新しいインスタンスを初期化します。
		/// 通行フラグは PassageFlags.None、地形タグは 0 になります。
		/// </summary>
		/// <param name="tileId">
		/// タイルID。
		/// </param>
		public TileInfo(int tileId) {
			_tileId = tileId;
			Passage = PassageFlags.None;
		}
	}//class
}//namespace
