/*
 * Supplies the event data that carries an array of services-layer status records to subscribers,
 * and a lookup that turns each TalkType speaker value into the label shown to users.
 */
using System;

namespace LanriVio
{
    #region EventArgs

    /// <summary>
    /// イベント引数：ステータスデータ
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        /// <summary>
        /// ステータスデータ
        /// </summary>
        public Services.StatusData[] Status { get; private set; }

        /// <summary>
        /// イニシャライザ
        /// </summary>
        /// <param name="status">読み上げステータス</param>
        public StatusEventArgs(Services.StatusData[] status) : base()
        {
            // The array reference is stored as given rather than copied. The private setter keeps
            // handlers from replacing it.
            this.Status = status;
        }
    }

    #endregion

    #region Enum

    public static class TalkTypeExtension
    {
        /// <summary>
        /// 略称をかっこよくします。
        /// </summary>
        /// <param name="talker">話者</param>
        /// <returns>正しい表示名</returns>
        public static string ToDisplayName(this TalkType talker)
        {
            // Each named speaker, plain or EX, maps to a fixed label. None maps to the default
            // label rather than to an empty string.
            switch (talker)
            {
                case TalkType.None:
                    return "デフォルト";
                case TalkType.Ai:
                    return "月読アイ";
                case TalkType.Shota:
                    return "月読ショウタ";
                case TalkType.Tamiyasu:
                    return "民安ともえ";
                case TalkType.Yoshida:
                    return "吉田くん";
                case TalkType.Yukari:
                    return "結月ゆかり";
                case TalkType.Zunko:
                    return "東北ずん子";
                case TalkType.Akane:
                    return "琴葉茜";
                case TalkType.Aoi:
                    return "琴葉葵";
                case TalkType.AiEx:
                    return "月読アイEX";
                case TalkType.ShotaEx:
                    return "月読ショウタEX";
                case TalkType.TamiyasuEx:
                    return "民安ともえEX";
                case TalkType.YoshidaEx:
                    return "吉田くんEX";
                case TalkType.YukariEx:
                    return "結月ゆかりEX";
                case TalkType.ZunkoEx:
                    return "東北ずん子EX";
                default:
                    // Any TalkType value without a case here falls back to Enum.ToString, which
                    // gives the member name, or the number for an undefined value.
                    return talker.ToString();
            }
        }
    }
    #endregion
}
