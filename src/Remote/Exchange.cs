/*
 * Serializable request object that SocketClient fills for each speech request and
 * Utility.ClassToXmlMemoryStream turns into XML for the wire. The five-argument constructor takes
 * talkerNo as a short, which widens into the int TalkerNo.
 */
using System;

namespace LanriVio.Remote
{
	/// <summary>
	/// <para>リモート読上サーバー内の</para>
	/// <para>Exchangeクラスをリモートで</para>
	/// <para>使用することで読上機能を</para>
	/// <para>リモート化することができます。</para>
	/// </summary>
	[Serializable]
	public class Exchange
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public Exchange()
		{
			// XmlSerializer needs this public parameterless constructor and the public setters to
			// rebuild the object; the defaults give empty strings rather than null and a TalkerNo
			// of -1.
			ClientName = "";
			Command = 0;
			TalkerNo = -1;
			Delay = 0;
			Message = "";
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="command">コマンド</param>
		/// <param name="talkerNo">読上者の番号</param>
		/// <param name="delay">読上間隔</param>
		/// <param name="message">文章</param>
		public Exchange(string clientName, short command, short talkerNo, int delay, string message)
		{
			ClientName = clientName;
			Command = command;
			TalkerNo = talkerNo;
			Delay = delay;
			Message = message;
		}

		/// <summary>
		/// クライアント名
		/// </summary>
		public string ClientName
		{
			get;
			set;
		}

		/// <summary>
		/// <para>未使用</para>
		/// <para>コマンド(0:await 1:start 2:pause 3:resume 4:stop 5:clear) を送れるようになる</para>
		/// </summary>
		public short Command
		{
			get;
			set;
		}

		/// <summary>
		/// 読上者の番号
		/// </summary>
		public int TalkerNo
		{
			get;
			set;
		}

		/// <summary>
		/// 読上間隔
		/// </summary>
		public int Delay
		{
			get;
			set;
		}

		/// <summary>
		/// 文章
		/// </summary>
		public string Message
		{
			get;
			set;
		}
	}
}
