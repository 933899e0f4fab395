/*
 * Event data holding one ClientData, set once in the constructor; ClientData has only private
 * setters too, so handlers see fixed values.
 */
using System;
using LanriVio.Services;

namespace LanriVio
{
	/// <summary>
	/// 接続イベント引数
	/// </summary>
    public class ClientEventArgs : EventArgs
    {
		/// <summary>
		/// クライアントデータ
		/// </summary>
		public ClientData ClientData
		{
			get;
			private set;
		}

		/// <summary>
		/// イベント引数
		/// </summary>
		/// <param name="clientData">クライアントデータ</param>
		public ClientEventArgs(ClientData clientData)
		{
			this.ClientData = clientData;
		}
    }
}
