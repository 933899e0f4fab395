/*
 * Event data holding a MessageData array; the property is read-only, but the array is the one
 * passed in, so its slots stay writable.
 */
using System;
using LanriVio.Services;

namespace LanriVio
{
	/// <summary>
	/// 読上完了イベント引数
	/// </summary>
	public class MessageEventArgs : EventArgs
	{
		/// <summary>
		/// メッセージデータ
		/// </summary>
		public MessageData[] Message
		{
			get;
			private set;
		}

		/// <summary>
		/// イベント引数
		/// </summary>
		/// <param name="message">メッセージデータ</param>
		public MessageEventArgs(MessageData[] message)
		{
			this.Message = message;
		}
	}
}
