/*
 * Counts wrong PIN tries per caller and, on the fifth, locks that caller for 30 seconds and
 * forgets its count. Both dictionaries are guarded by the one lock on fails, so Fail and Locked
 * can be called from several threads.
 */
using System;
using System.Collections.Generic;

namespace QuaneTix
{
    /// <summary>
    /// 番号を5回間違えた相手を30秒休ませる。サーバーのスレッドみんなで1つを使うので鍵をかける。
    /// </summary>
    internal class Guard
    {
        readonly Dictionary<string, int> fails = new Dictionary<string, int>();
        readonly Dictionary<string, DateTime> until = new Dictionary<string, DateTime>();

        /// <summary>間違えた回数を数え、5回目で30秒休ませて数え直す</summary>
        public void Fail(string who, DateTime now)
        {
            lock (fails)
            {
                int n;
                fails.TryGetValue(who, out n);
                // Example: the fifth failure raises n from 4 to 5, so the count is removed and the
                // lock ends at now plus 30 seconds; the next failure starts again at 1.
                if (++n < 5) { fails[who] = n; return; }
                fails.Remove(who);
                until[who] = now.AddSeconds(30);
            }
        }

        public bool Locked(string who, DateTime now)
        {
            lock (fails)
            {
                DateTime t;
                // The comparison is strict, so at exactly t the caller is already free again.
                return until.TryGetValue(who, out t) && now < t;
            }
        }
    }
}
