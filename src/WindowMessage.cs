/*
 * Sends talk entries to another process's window as UTF-8 JSON through WM_COPYDATA. Callers queue
 * TalkData with AddTalkTask, which locks the queue's SyncRoot and then signals addTalkSignal. A
 * background STA thread, started by the constructor, takes one entry at a time, escapes and
 * formats it, copies the bytes to unmanaged memory, finds the receiver window by class name and
 * sends the block. Dispose clears IsAlive, wakes the thread and blocks until the thread sets
 * disposeSignal after leaving its loop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LanriVio
{
    /// <summary>
    /// ウィンドウメッセージでセリフの情報をプロセス間で送ります。
    /// </summary>
    public class WindowMessage : IDisposable
    {
        /// <summary>
        /// ウィンドウメッセージのやりとりを行うための情報を格納するクラス
        /// </summary>
        public class TalkData
        {
            /// <summary>
            /// セリフ
            /// </summary>
            public string Message { get; set; }
            /// <summary>
            /// 話者の番号
            /// </summary>
            public int Talker { get; set; }
            /// <summary>
            /// セリフを言い終えた時の待機時間をミリ秒で指定します
            /// </summary>
            public int Delay { get; set; }
            /// <summary>
            /// セリフの識別子。
            /// </summary>
            public string Identifier { get; set; }
        }

        /// <summary>
        /// Win32のAPIを呼び出すためのラッパークラス
        /// </summary>
        internal static class Win32Api
        {
            /// <summary>
            /// This overload passes lParam as a raw pointer.
            /// </summary>
            [DllImport("user32.dll", EntryPoint="SendMessage")]
            public static extern Int32 SendMessage( IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam );
            /// <summary>
            /// This overload shares the same entry point but passes the struct by reference, so the
            /// receiver gets its address.
            /// </summary>
            [DllImport("user32.dll", EntryPoint="SendMessage")]
            public static extern Int32 SendMessage( IntPtr hWnd, uint Msg, IntPtr wParam, out COPYDATASTRUCT lParam );
            [DllImport("user32.dll", EntryPoint="FindWindow")]
            public static extern IntPtr FindWindow( string lpClassName, string lpWindowName );

            /// <summary>
            /// WM_COPYDATA is the Win32 message that copies the block described by a COPYDATASTRUCT
            /// into the receiving process for the duration of the call.
            /// </summary>
            public const uint WM_COPYDATA = 0x4a;

            /// <summary>
            /// ウィンドウメッセージでデータのやりとりに使用する構造体
            /// </summary>
            public struct COPYDATASTRUCT
            {
                /// <summary>
                /// Tag value chosen by the sender; filled from the dwData field below.
                /// </summary>
                public IntPtr dwData;
                /// <summary>
                /// Number of bytes at lpData.
                /// </summary>
                public uint cbData;
                public IntPtr lpData;
            }
        }

        /// <summary>
        /// Disposeメソッドが呼ばれたかどうか。trueは二重処理を抑制
        /// </summary>
        private bool alreadyDisposed;
        
        /// <summary>
        /// この値がfalseになると終了します。
        /// </summary>
        public bool IsAlive { get; private set; }

        /// <summary>
        /// Disposeメソッドの呼出し
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup path, then removes this object from finalization.
            Dispose(/*isDisposing*/ true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// リソースの解放を行います。
        /// </summary>
        /// <param name="isDisposing">disposeしたか</param>
        private void Dispose(bool isDisposing)
        {
            // Repeated calls return here, so the waits below run at most once.
            if (alreadyDisposed) return;
            
            if (isDisposing)
            {
                // disposeSignal is disposed only after the WaitOne inside returns, so the thread's
                // final Set happens on a live handle.
                using (disposeSignal)
                {
                    // IsAlive must be false before the signal below, so the woken thread sees it
                    // and breaks.
                    IsAlive = false;
                    using (addTalkSignal)
                    {
                        addTalkSignal.Set();
                        // Blocks until the sender thread leaves its loop and calls
                        // disposeSignal.Set.
                        disposeSignal.WaitOne();
                    }
                }               
            }
            alreadyDisposed = true;
        }

        /// <summary>
        /// クラス名は受信側と同じにしておく。
        /// </summary>
        private readonly string className = "005CB359-49D2-464B-BF3A-B074B862391B";

        /// <summary>
        /// 送信するデータの識別子
        /// </summary>
        private readonly uint dwData = 3900;

        /// <summary>
        /// 送信するデータのフォーマット。
        /// JSON形式で送るので、それに沿った形にしている。
        /// </summary>
        private readonly string jsonFormat
            = "{{\"Delay\":{0},\"Identifier\":\"{1}\",\"Message\":\"{2}\",\"Talker\":{3}}}";

        /// <summary>
        /// データ送信キュー
        /// </summary>
        private readonly Queue<TalkData> talkQueue = new Queue<TalkData>();

        /// <summary>
        /// 送信スレッドで使用するシグナル
        /// </summary>
        private readonly AutoResetEvent addTalkSignal = new AutoResetEvent(false);
        /// <summary>
        /// Disposeの同期化
        /// </summary>
        private readonly AutoResetEvent disposeSignal = new AutoResetEvent(false);

        /// <summary>
        /// WindowMessageクラスのインスタンスの生成
        /// </summary>
        public WindowMessage()
        {
            // メッセージを送信するスレッドを作成
            var thread = new Thread(() =>
            {
                while (true)
                {
                    TalkData t = null;
                    bool hasTalk = false;
                    // The same SyncRoot lock is used in AddTalkTask. Only the dequeue happens
                    // under it, so callers do not wait on SendMessage.
                    lock (((System.Collections.ICollection)talkQueue).SyncRoot)
                    {
                        if (talkQueue.Count != 0)
                        {
                            t = talkQueue.Dequeue();
                            hasTalk = true;
                        }
                    }

                    if (hasTalk)
                    {
                        // p stays Zero until allocation succeeds, so the finally block frees only
                        // memory that was actually allocated.
                        IntPtr p = IntPtr.Zero;
                        try
                        {
                            // 送信するデータを作成
                            string r = string.Format(
                                jsonFormat,
                                t.Delay,
                                EscapeJson(t.Identifier),
                                EscapeJson(t.Message),
                                t.Talker
                                );

                            // 送信データ構造体を作成
                            var cds = new Win32Api.COPYDATASTRUCT();
                            cds.dwData = new IntPtr(dwData);
                            // cbData is the UTF-8 byte count of the JSON, with no terminator, so
                            // the receiver must use this length.
                            cds.cbData = (uint)Encoding.UTF8.GetByteCount(r);

                            Byte[] btData = Encoding.UTF8.GetBytes(r);
                            p = Marshal.AllocHGlobal(btData.Length);
                            Marshal.Copy(btData, 0, p, btData.Length);
                            cds.lpData = p;

                            // 送信先を検索して、見つかったら構造体を送信する
                            IntPtr hWnd = Win32Api.FindWindow(className, null);
                            // When no window with the class name exists, the entry is dropped and
                            // not retried.
                            if (hWnd != IntPtr.Zero)
                            {
                                // SendMessage returns only after the receiver has handled the
                                // message, which is why p can be freed right after in the finally
                                // block.
                                Win32Api.SendMessage(
                                    hWnd,
                                    Win32Api.WM_COPYDATA,
                                    IntPtr.Zero,
                                    out cds
                                    );
                            }
                        }
                        finally
                        {
                            if (p != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(p);
                            }
                        }

                        // While alive, loop at once to take the next entry instead of waiting for
                        // a signal.
                        if (IsAlive) continue;
                    }

                    // 無限ループである点が不自然と思うかもしれないが
                    // この中でDispose中かをチェックしている。
                    // Dispose中ならシグナルを送信して処理を終了する。
                    if (!IsAlive) break;
                    // addTalkSignal is an AutoResetEvent. A Set made while a send is in progress
                    // stays signaled, so an entry added meanwhile is not missed. Several Sets
                    // collapse into one wake-up, but the continue above drains the queue one entry
                    // per pass.
                    addTalkSignal.WaitOne();
                    // Checked again after waking, because Dispose sets the same signal to stop the
                    // thread.
                    if (!IsAlive) break;
                }

                // Disposeに処理の終了を通知する
                disposeSignal.Set();
            });

            // Set before Start so the thread does not see false and exit at once.
            IsAlive = true;
            thread.Name = "add talk thread";
            // A background thread does not keep the process running.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        
        /// <summary>
        /// JSONの文字列に入れられるように、引用符、バックスラッシュと制御文字をエスケープします。
        /// </summary>
        /// <param name="text">文字列。nullは空の文字列とします。</param>
        /// <returns>エスケープした文字列</returns>
        private static string EscapeJson(string text)
        {
            var builder = new StringBuilder();
            // A null text is treated as empty and yields "".
            foreach (char c in text ?? string.Empty)
            {
                if (c == '"' || c == '\\')
                {
                    // Example: a"b becomes a\"b, and a\b becomes a\\b.
                    builder.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    builder.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// 送信キューにデータを追加します。
        /// </summary>
        /// <param name="talkData">TalkData構造体</param>
        public void AddTalkTask(TalkData talkData)
        {
            // This only checks the flag; it is set at the end of Dispose.
            if (alreadyDisposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }

            lock (((System.Collections.ICollection)talkQueue).SyncRoot)
            {
                talkQueue.Enqueue(talkData);
            }
            // Wakes the sender thread; when it is busy, the signal stays set until its next wait.
            addTalkSignal.Set();
        }
    }
}
