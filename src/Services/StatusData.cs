/*
 * Serializable status snapshot: the highest message number sent, the talker and whether talking is
 * ready.
 */
using System;

namespace LanriVio.Services
{
	/// <summary>
	/// 送信ステータス情報
	/// </summary>
	[Serializable]
	public class StatusData
    {
		/// <summary>
		/// 送信メッセージの中にある一番大きいメッセージ番号
		/// </summary>
		public ulong No
		{
			get;
			private set;
		}

		/// <summary>
		/// 取得したデータの読上者
		/// </summary>
		public TalkType Talker
		{
			get;
			private set;
		}

		/// <summary>
		/// 読み上げ準備完了を開始したかどうか
		/// </summary>
		public bool ReadyTalk
		{
			get;
			private set;
		}

		/// <summary>
		/// 送信ステータス情報のコンストラクタ
		/// </summary>
		/// <param name="no">メッセージ番号</param>
		/// <param name="talker">読上者</param>
		/// <param name="readyTalk">読み上げ準備完了かどうか</param>
		public StatusData(ulong no, TalkType talker, bool readyTalk)
        {
			this.No = no;
			this.Talker = talker;
			this.ReadyTalk = readyTalk;
        }

		/// <summary>
		/// The only mutator, internal to the assembly, so No can follow newer messages while Talker
		/// and ReadyTalk stay fixed.
		/// </summary>
		internal void UpdateNo(ulong no)
        {
			this.No = no;
        }
	}
}
