namespace Lorvolin.Bus.Asx.FW.Equipments
{
	using System.Collections.Generic;

	/// <summary>
	/// 対応機能一覧情報で使用する情報を格納するクラスです。
	/// </summary>
	public class CapabilityInfoItem
	{
		/// <summary>
		/// 対応機能一覧情報.対応機能の値を接続機器の固有設定に基づき変換した情報(Key:対応機能一覧情報.対応機能 Value:値)
		/// </summary>
		private Dictionary<string, string> _convertedData = new Dictionary<string, string>();
	}
}
