using System;

namespace LanriVio.Remote
{
    /// <summary>
    /// Contract for a client that connects to a server and queues lines remotely; Starts,
    /// Connected, Disconnected and Ends report the connection lifecycle.
    /// </summary>
    internal interface IRemoteClient
    {
        /// <summary>
        /// サーバ接続開始
        /// </summary>
        void Start();
        /// <summary>
        /// 切断要求
        /// </summary>
        void Stop();
        /// <summary>
        /// クライアントの動作状態
        /// </summary>
        bool IsAlive { get; }
        /// <summary>
        /// 地の文で送信キューにセリフを送る
        /// </summary>
        /// <param name="message">タスクデータ</param>
        /// <param name="talkNo">話者</param>
        /// <param name="delay">待機時間</param>
        /// <returns>送信に失敗したらfalse</returns>
        bool AddTalkTask(string message, int talkNo, int delay);
        /// <summary>
        /// 地の文で送信キューにセリフを送る
        /// </summary>
        /// <param name="message">タスクデータ</param>
        /// <param name="talker">話者</param>
        /// <param name="delay">待機時間</param>
        /// <returns>送信に失敗したらfalse</returns>
        bool AddTalkTask(string message, TalkType talker, int delay);

        /// <summary>
        /// connect処理開始
        /// </summary>
        event EventHandler Starts;
        /// <summary>
        /// 接続時のイベント
        /// </summary>
        event EventHandler<ConnectionEventArgs> Connected;
        /// <summary>
        /// 切断時のイベント
        /// </summary>
        event EventHandler<ConnectionEventArgs> Disconnected;
        /// <summary>
        /// ネットワークの終了時イベント
        /// </summary>
        event EventHandler Ends;
    }
}
