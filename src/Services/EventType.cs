using System;

namespace LanriVio.Services
{
    /// <summary>
    /// イベントタイプ
    /// </summary>
    [Serializable]
    public enum EventType
    {
        /// <summary>初期値</summary>
        None = 0,
        /// <summary>資格認証</summary>
        Certification = 1,
        /// <summary>ブロードキャストメッセージ</summary>
        Message = 2,
        /// <summary>状態遷移</summary>
        Status = 3,
        /// <summary>チャット</summary>
        Chat = 4,
    }
}
