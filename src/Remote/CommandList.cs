namespace LanriVio.Remote
{
    /// <summary>
    /// コマンドの種類
    /// </summary>
    public enum CommandList : short
    {
        /// <summary>
        /// メッセージの送信
        /// </summary>
        Message,
    }
}
