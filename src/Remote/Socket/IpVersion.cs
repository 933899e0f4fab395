using System;

namespace LanriVio.Remote.Socket
{
    /// <summary>
    /// IP version
    /// </summary>
    public enum IpVersion
    {
        /// <summary>Version 4</summary>
        IPv4,
        /// <summary>Version 6</summary>
        IPv6
    }
}
