namespace LanriVio.Remote
{
    /// <summary>
    /// リモート側から通知されるイベントの種類
    /// </summary>
    public enum RemoteEventType
    {
        /// <summary>
        /// Members have the default values 0, 1 and 2 in this order.
        /// </summary>
        a, b, c
    }
}
