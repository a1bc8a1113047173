/*
 * Describes one companion quest, which HostConfig seeds by default and looks up through FindQuest.
 * Clone makes a field-by-field copy.
 */
using System;

namespace PeakCoinMod
{
    // 陪伴任务条目（3.4）。clip = 看时长进池子（复用无剧情补货），countdown = 倒数。
    [Serializable]
    public class QuestEntry
    {
        /// <summary>
        /// FindQuest matches id case-sensitively and returns the first match, so a quest whose id
        /// duplicates an earlier one is never found.
        /// </summary>
        public string id = "short_clip";
        public string name = "看短视频";
        // clip | countdown
        public string kind = "clip";
        public string pool = "pool_net"; // 仅 clip：目标池
        public int seconds = 15;         // 目标秒数
        public int coins = 3;            // 奖励
        public int idleSeconds = 10;     // countdown：离开阈值
        public int cooldownSeconds = 0;  // 冷却，0=用 host 默认
        public bool enabled = true;

        public QuestEntry Clone()
        {
            return new QuestEntry
            {
                id = id,
                name = name,
                kind = kind,
                pool = pool,
                seconds = seconds,
                coins = coins,
                idleSeconds = idleSeconds,
                cooldownSeconds = cooldownSeconds,
                enabled = enabled
            };
        }
    }
}
