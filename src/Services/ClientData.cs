/*
 * Read-only record of one client: the Guid that tells clients apart, its name and whether it is
 * connected. ClientEventArgs carries it, and a change of state needs a new instance because every
 * setter is private.
 */
using System;

namespace LanriVio.Services
{
	/// <summary>
	/// クライアントデータ
	/// </summary>
	public class ClientData
    {
		/// <summary>
		/// クライアント識別のためのGuid
		/// </summary>
		public Guid Guid
		{
			get;
			private set;
		}

		/// <summary>
		/// クライアントの名前
		/// </summary>
		public string Name
		{
			get;
			private set;
		}

		/// <summary>
		/// 接続状態
		/// </summary>
		public bool Connected
		{
			get;
			private set;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="guid">あなたを識別するためのGuid</param>
		/// <param name="name">あなたの名前</param>
		/// <param name="connected">接続状態</param>
		public ClientData(Guid guid, string name, bool connected)
        {
			this.Guid = guid;
			this.Name = name;
			this.Connected = connected;
        }
    }
}
