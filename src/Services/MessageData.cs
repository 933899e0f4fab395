/*
 * Serializable, read-only record of one speech message: a sequence number, the text, the TalkType
 * voice, the delay before the next message and the client name kept as Identifier.
 * MessageEventArgs carries arrays of these. The constructor stores every value as given, including
 * a negative Delay.
 */
using System;

namespace LanriVio.Services
{
	/// <summary>
	/// 送信メッセージ情報
	/// </summary>
	[Serializable]
	public class MessageData
    {
		/// <summary>
		/// メッセージ番号
		/// </summary>
		public ulong No
		{
			get;
			private set;
		}

		/// <summary>
		/// メッセージ内容
		/// </summary>
		public string Message
		{
			get;
			private set;
		}

		/// <summary>
		/// 読み手の番号
		/// </summary>
		public TalkType Talker
		{
			get;
			private set;
		}

		/// <summary>
		/// 次のメッセージの出力までの遅延時間(0ms-infinity)
		/// </summary>
		public int Delay
		{
			get;
			private set;
		}

		/// <summary>
		/// クライアント名
		/// </summary>
		public string Identifier
		{
			get;
			private set;
		}

		/// <summary>
		/// 送信メッセージ情報のコンストラクタ
		/// </summary>
		/// <param name="no">メッセージ番号</param>
		/// <param name="message">送信するメッセージ</param>
		/// <param name="talker">話し手</param>
		/// <param name="delay">遅延時間</param>
		/// <param name="identifier">識別IDとして使用</param>
		public MessageData(ulong no, string message, TalkType talker, int delay, string identifier)
        {
			this.No = no;
			this.Message = message;
			this.Talker = talker;
			this.Delay = delay;
			this.Identifier = identifier;
		}
    }
}
