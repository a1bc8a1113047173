/*
 * Turns the current run's Guid into a string and records the frame on which it last changed.
 * Callers in that same frame can then tell that a run started, restarted or ended. Changes are
 * seen only when Poll is called.
 */
using System;

namespace PeakCoinMod
{
    /// <summary>RunManager.RunId 是一局开始后不变的 Guid（Empty = 不在局内）。用它识别一局的开始和重开。</summary>
    public static class RunSession
    {
        private static string _last = "";
        /// <summary>
        /// Time.frameCount is never negative, so -1 means no change is reported before the first
        /// one or after Reset.
        /// </summary>
        private static int _changedFrame = -1;

        /// <summary>最近一次 Poll 得到的局 ID；Empty（菜单/尚未开局）时为空串</summary>
        public static string LastId
        {
            get { return _last; }
        }

        /// <summary>局 ID 是否在当前这一帧发生过变化</summary>
        public static bool ChangedThisFrame
        {
            get { return _changedFrame == UnityEngine.Time.frameCount; }
        }

        /// <summary>更新一次状态；返回空串表示不在局内（菜单/主菜单）</summary>
        public static string Poll()
        {
            string cur = "";
            try
            {
                if (RunManager.Instance != null)
                {
                    Guid id = RunManager.Instance.RunId;
                    cur = id == Guid.Empty ? "" : id.ToString();
                }
            }
            catch { cur = ""; }

            if (cur != _last)
            {
                _last = cur;
                _changedFrame = UnityEngine.Time.frameCount;
            }
            return cur;
        }

        public static void Reset()
        {
            _last = "";
            _changedFrame = -1;
        }
    }
}
