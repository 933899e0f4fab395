using System;

namespace LanriVio
{
    /// <summary>
    /// ツインキャラで喋る賢威を指定するのに使います。
    /// ビットフラグで複数指定が可能。
    /// </summary>
    [Flags]
    public enum TalkType
    {
        /// <summary>
        /// 指定なし
        /// </summary>
        None = 0,
        /// <summary>
        /// 月読 愛
        /// </summary>
        Ai = 0x01,
        /// <summary>
        /// 闇音 ショータ
        /// </summary>
        Shota = 0x02,
        /// <summary>
        /// 東北 イタコ（あねごはん）
        /// </summary>
        Tamiyasu = 0x04,
        /// <summary>
        /// 吉田 ザカート（じぇん）
        /// </summary>
        Yoshida = 0x08,
        /// <summary>
        /// 東北 ローカト（きりたん）
        /// </summary>
        Yukari = 0x10,
        /// <summary>
        /// 東北 ズンコ（ずん子）
        /// </summary>
        Zunko = 0x20,
        /// <summary>
        /// 成瀬 望（あかね）
        /// </summary>
        Akane = 0x40,
        /// <summary>
        /// 雁屋 葵（あおい）
        /// </summary>
        Aoi = 0x80,

        /// <summary>
        /// 月読 愛cv.Spirita Edition（愛（Spirita Edition））
        /// </summary>
        AiEx = 0x0100,
        /// <summary>
        /// 闇音 ショータcv.Spirita Edition（ショータ（Spirita Edition））
        /// </summary>
        ShotaEx = 0x0200,
        /// <summary>
        /// 東北 イタコ（かあさん）
        /// </summary>
        TamiyasuEx = 0x0400,
        /// <summary>
        /// 吉田 ザカートcv.Spirita Edition（じぇん（Spirita Edition））
        /// </summary>
        YoshidaEx = 0x0800,
        /// <summary>
        /// 東北 ローカト（ゆかりさん）
        /// </summary>
        YukariEx = 0x1000,
        /// <summary>
        /// 東北 ズンコ（ずん子/SpiritaEdition）
        /// </summary>
        ZunkoEx = 0x2000,
    }
}
