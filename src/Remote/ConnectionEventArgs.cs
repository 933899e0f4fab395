/*
 * Event data for SocketClient connection changes: Connected is raised with IsConnected true and
 * Disconnected with false, and both carry the client name and the auth code returned in the
 * handshake. All three values are set once in the constructor.
 */
using System;

namespace LanriVio.Remote
{
	/// <summary>
	/// リモート サーバー/クライアント 接続イベント引数
	/// </summary>
    public class ConnectionEventArgs : EventArgs
    {
		/// <summary>
		/// クライアント名
		/// </summary>
		public string ClientName
		{
			get;
			private set;
		}

		/// <summary>
		/// 認証コード
		/// </summary>
		public string AuthCode
		{
			get;
			private set;
		}

		/// <summary>
		/// 接続状態
		/// </summary>
		public bool IsConnected
		{
			get;
			private set;
		}

		/// <summary>
		/// 接続イベント引数
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="authCode">認証コード</param>
		/// <param name="isConnected">接続状態</param>
		public ConnectionEventArgs(string clientName, string authCode, bool isConnected)
		{
			this.ClientName = clientName;
			this.AuthCode = authCode;
			this.IsConnected = isConnected;
		}
    }
}
