/*
 * Defines the clip pool shapes that are serialized with Newtonsoft.Json and two helpers over them.
 * Fingerprint summarises which pools and which clip ids/bvids exist. PickWeighted draws one clip
 * entry by weight. Replace creation handling makes a deserialised list overwrite the default empty
 * list and not add to it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakCoinMod
{
    // —— 配置 / 池 ————————————————————————————————————————
    // —— 公共池 / 清单（3.1 协议 + 持久化）—————————————————————
    [Serializable]
    public class PoolManifest
    {
        public int version;
        public string generatedAt;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<ClipPool> pools = new List<ClipPool>();
    }

    [Serializable]
    public class ClipEntry
    {
        public string id = "";
        public string file = "";   // 文件名（basename）
        public string bvid = "";
        public int weight = 1;
        public float seconds;      // 估算时长
    }

    [Serializable]
    public class ClipPool
    {
        public string id = "";
        public string name = "";
        public bool network;
        public int coins;
        public int cooldownSeconds;
        public List<ClipEntry> clips = new List<ClipEntry>();
        public int quality = 16;   // 兼容字段：默认清晰度
        public string archive = "";
    }

    public static class PoolUtil
    {
        public const string QuotaPoolId = "__quota__";

        // 池指纹：影响 (池id, 条目id)，不含缓存进度（缓存进度不影响排布/挑片）。
        // 3.0：id+bvid 一起哈希
        public static string Fingerprint(List<ClipPool> pools)
        {
            // The result is "poolCount|clipCount|hash", and null input yields "0|0|0". Null pools
            // are skipped in the hash but still counted in the leading pool count. Each pool id,
            // then each non-null clip's id and bvid, is folded in list order. Reordering therefore
            // changes the hash, while file, weight and seconds do not.
            if (pools == null) return "0|0|0";
            int total = 0;
            ulong h = 14695981039346656037; // FNV-1a 64
            for (int p = 0; p < pools.Count; p++)
            {
                var pl = pools[p];
                if (pl == null) continue;
                string id = pl.id ?? "";
                for (int i = 0; i < id.Length; i++) { h ^= id[i]; h *= 1099511628211; }
                if (pl.clips == null) continue;
                for (int i = 0; i < pl.clips.Count; i++)
                {
                    var cp = pl.clips[i];
                    if (cp == null) continue;
                    total++;
                    string idd = cp.id ?? "";
                    for (int k = 0; k < idd.Length; k++) { h ^= idd[k]; h *= 1099511628211; }
                    string b = cp.bvid ?? "";
                    for (int k = 0; k < b.Length; k++) { h ^= b[k]; h *= 1099511628211; }
                }
            }
            return pools.Count + "|" + total + "|" + h.ToString("X16");
        }

        // 加权挑一条 ClipEntry（起点挑片与无剧情无限补货共用，id 语义一致）。
        // 权重 ≤ 0 回退 1；无条目返回 null
        public static ClipEntry PickWeighted(List<ClipEntry> clips, System.Random rng)
        {
            // Weights below 1 count as 1. For example, weights {0, 3} give a total of 4: roll 0
            // picks the first entry and rolls 1–3 pick the second. Null entries get no share. If
            // every entry is null, the total is 0 and a random slot, which is null, is returned.
            if (clips == null || clips.Count == 0) return null;
            int total = 0;
            for (int i = 0; i < clips.Count; i++)
                if (clips[i] != null) total += Mathf.Max(1, clips[i].weight);
            if (total <= 0) return clips[rng.Next(0, clips.Count)];
            int roll = rng.Next(0, total);
            int acc = 0;
            ClipEntry last = null;
            for (int i = 0; i < clips.Count; i++)
            {
                var c = clips[i];
                if (c == null) continue;
                last = c;
                acc += Mathf.Max(1, c.weight);
                if (roll < acc) return c;
            }
            // This line is not reached when total > 0, because roll < total and acc ends at
            // exactly total.
            return last;
        }
    }
}
