/*
 * Serializable, read-only envelope pairing an EventType tag with a byte payload; the constructor
 * stores the caller's array reference, so later changes to that array show through Data.
 */
using System;

namespace LanriVio.Services
{
	/// <summary>
	/// 送信データ
	/// </summary>
	[Serializable]
	internal sealed class StreamData
	{
		/// <summary>
		/// データ送信のためのクラスのコンストラクタ
		/// </summary>
		/// <param name="eventType">イベントの種類</param>
		/// <param name="data">送信データ</param>
		public StreamData(EventType eventType, byte[] data)
		{
			this.EventType = eventType;
			this.Data = data;
		}

		/// <summary>
		/// 送信イベント
		/// </summary>
		public EventType EventType
		{
			get;
			private set;
		}

		/// <summary>
		/// 送信データ
		/// </summary>
		public byte[] Data
		{
			get;
			private set;
		}
	}
}
