using System;
using LanriVio.Remote.Socket;

namespace LanriVio
{
	/// <summary>
	/// リモート読上サーバーと通信するためのクライアント
	/// </summary>
	[Obsolete("TcpSocketClientを使用してください")]
	public class Remoting : SocketClient
    {
		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は "localhost:10300" IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		public Remoting(string clientName) : base(clientName)
        {
        }

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は hostName[:10300] IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		public Remoting(string clientName, string hostName) : base(clientName, hostName)
        {
        }

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は hostName[:port] IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		/// <param name="port">接続先のポート</param>
		public Remoting(string clientName, string hostName, int port) : base(clientName, hostName, port)
        {
        }

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は hostName[:port] IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		/// <param name="port">接続先のポート</param>
		/// <param name="timeout">タイムアウト</param>
		public Remoting(string clientName, string hostName, int port, int timeout) : base(clientName, hostName, port, timeout)
        {
        }

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		/// <param name="port">接続先のポート</param>
		/// <param name="timeout">タイムアウト</param>
		/// <param name="ipVersion">IPバージョン</param>
		public Remoting(string clientName, string hostName, int port, int timeout, IpVersion ipVersion) : base(clientName, hostName, port, timeout, ipVersion)
        {
        }
    }
}
