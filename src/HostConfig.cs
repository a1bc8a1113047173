/*
 * Holds the host-owned settings for the whole mod, serialized with Newtonsoft.Json: toggles,
 * per-action prices, loan and credit terms, lottery prizes, shop items, quests, redeem codes and
 * stamina rules. The constructor seeds default prizes, quests and shop items. FromJson repairs
 * null or empty lists after parsing, and Clone round-trips through JSON to make a deep copy.
 * ToPeerJson produces the form shared with other players, with codes and removed bvids emptied.
 * CostOf, GetRpcPrice, ClipRewardFor and RollPrize turn the settings into prices, rewards and
 * prize draws.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakCoinMod
{
    [Serializable]
    public class HostConfig
    {
        // 3.0：默认启用；默认关闭/启用由 F2 触发
        public int version = 3;
        public bool enabled = true;

        /// <summary>
        /// Applying a config copies this flag into ModContext.ChargeHost.
        /// </summary>
        public bool chargeHost = true;            // ★3.0 改为默认 true
        public bool blockOtherModRpcs;
        /// <summary>
        /// On every collection marked Replace, the JSON value replaces the field's initial object
        /// instead of being added into it. Seeded defaults therefore never merge with saved
        /// entries.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<ClipPool> pools = new List<ClipPool>();
        /// <summary>
        /// This list is host-only: ToPeerJson empties it together with codes.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> removedBvids = new List<string>();

        public int clipCoins = 1;
        public int clipSeconds = 15;
        public int clipCooldown = 3;
        /// <summary>
        /// These settings feed ClipRewardFor. Below clipMinWatchSeconds nothing is paid. Above it,
        /// one coin is paid per clipSecondsPerCoin seconds, up to clipMaxRewardSeconds. clipCoins
        /// is a flat amount used only when clipSecondsPerCoin is 0 or less.
        /// </summary>
        public int clipMinWatchSeconds = 5;
        public int clipSecondsPerCoin = 5;
        public int clipMaxRewardSeconds = 30;
        public bool quotaEnabled;
        public int quotaInitial = 5;
        public int quotaMax = 20;
        public bool quotaRefillEnabled = true;
        public string quotaRefillPool = "pool_net";
        public float clipVolume = 0.35f; // 客户端播放音量 0-1（主机配置统一）
        public int volumeRevision;

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> bannerTexts = new List<string> { "推荐位", "推荐位", "推荐位" };
        public int emoteCost = 1;
        public bool endGateEnabled = true;
        public int endTopN = 4;

        public bool endRequireNoDebt = true;
        public bool endKillOthers = true;
        public int windowWidth = 960;
        public int windowHeight = 540;

        public string slogan = "「再爬高一点，就再赚一点。」";
        public string title = "PEAK 积分挑战 · 推荐内容";
        public string mediaFolder = "clips";
        public int networkClipQuality = 16;
        public int networkClipCacheMB = 512;
        public int networkClipTimeoutSeconds = 30;
        public int bannerHeight = 150;
        public float bannerAspect = 3.2f;
        public int bannerHideCost = 5;
        public string bannerFolder = "banners";


        public float distanceMeters = 50f;

        // —— 行为消费（0 = 不扣）————————————————
        public int jumpCost = 1;
        public int pickupCost = 1;
        public int useCost = 1;
        public int reachCost = 1;
        public int climbCost = 1;
        public int sprintCost = 1;
        /// <summary>
        /// This amount is added per unit of extra for item use. For example, useCost 1, rarityStep
        /// 1 and extra 2 give a cost of 3.
        /// </summary>
        public int rarityStep = 1;
        public int cookCost = 1;
        public int chestCost = 1;
        /// <summary>
        /// This is the per-level surcharge for chests: chestCost 1 + extra 3 × chestLevelCost 1 =
        /// 4.
        /// </summary>
        public int chestLevelCost = 1;
        public int statueCost = 1;
        public int reviveCost = 1;
        public int assistCost = 1;
        public int injuryCost = 1;
        public int poisonCost = 1;
        public int coldCost;
        public int hotCost;
        public int curseCost = 1;
        public int sporesCost;
        public int distanceCost = 1;
        public int deathCurtainCost = 5;
        public int spectatePerMinute = 1;
        public int spectateSwitchCost = 1;
        public int cosmeticChangeCost = 1;
        public int cosmeticUnlockCost = 2;

         // —— 负债（0 = 禁用）——
        public int maxDebt = 50;
        public int loanAmount = 20;
        public int loanInterestPercent = 20;
        public int loanCooldownSeconds = 300;
        public bool resetCoinsEachRun = true;
        public bool creditEnabled = true;
        public int creditStart = 100;
        public int creditMin = 60;
        public int creditMax = 200;
        public int creditOverduePenalty = 10;
        public int creditRepayReward = 3;
        public int loanTermSeconds = 600;
        public int loanOverdueGraceSeconds = 300;
        public bool loanAutoCollect = true;
        public int dailyCost = 1;
        public int dailyPeriodSeconds = 86400;

        // 幸运转盘
        public int lotteryCost = 5;
        /// <summary>
        /// Without Replace, Json.NET would reuse the list the constructor seeded and append the
        /// saved prizes to the five defaults.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<PrizeEntry> lotteryPrizes = new List<PrizeEntry>();
        public int nicknameCost = 5;
        public int settingsCost = 1;

        // —— 商店（3.4）每个道具一个价格 ——
        public bool shopEnabled = true;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<ShopItem> shopItems = new List<ShopItem>();

        // —— 特殊（3.4.7）房主摸鱼功能 ——
        public bool specialEnabled = true;
        public bool specialTeleportEnabled = true;   // 传送
        public int specialTeleportCost = 5;
        public bool specialFlyEnabled = true;        // 飞行
        public int specialFlyCost = 5;
        public int specialFlySeconds = 5;
        public bool specialStaminaEnabled = true;    // 拉满体力
        public int specialStaminaCost = 5;
        public int specialStaminaSeconds = 10;
        public bool specialSpawnItemEnabled = true;  // 生成物品
        public int specialSpawnItemCost = 5;

        // 中键标记扣费（默认 1）
        public int pingCost = 1;
        /// <summary>
        /// When true, GetRpcPrice ignores rpcPrices and returns rpcDefaultPrice for every method
        /// name, even a null or empty one.
        /// </summary>
        public bool chargeAllRpc;
        public int rpcDefaultPrice = 1;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public Dictionary<string, int> rpcPrices = new Dictionary<string, int>();
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<QuestEntry> quests = new List<QuestEntry>();

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<RedeemCode> codes = new List<RedeemCode>();

        // 体力/计时：默认初始 10，每次强化 +10，配置上限 100（强化消费金币）
        public bool startLocked = true; // 局初置 0，按里程碑解锁
        public bool resetEverySegment = true; // 按阶段重置
        public int unlockSprint = 1;
        public int unlockClimb = 1;
        public int unlockRope = 1;
        public int unlockVine = 1;
        public int staminaUpgrade = 1;
        public bool staminaRegenLocked = true; // 局初暂停体力自动恢复
        public bool staminaRefillEnabled = true;  // 体力值重置（回满）
        public int staminaRefillCost = 2;
        public int staminaRefillCooldownSeconds = 30;
        public bool staminaRegenUnlockEnabled = true; // 购买后永久恢复体力
        public int staminaRegenUnlockCost = 10;
        public int initialStamina = 10;
        public int staminaPerUpgrade = 10;
        public int maxStamina = 100;

        /// <summary>
        /// Seeding runs on every construction, including the one Json.NET makes while
        /// deserialising, before the saved values are applied.
        /// </summary>
        public HostConfig()
        {
            SeedDefaultPrizes();
            SeedDefaultQuests();
            SeedDefaultShopItems();
        }

        private void SeedDefaultShopItems()
        {
            // This seeder also turns a null list into an empty one before checking. FromJson only
            // restores a null shop list to empty, so a saved empty shop stays empty, while empty
            // prize and quest lists are reseeded.
            if (shopItems == null) shopItems = new List<ShopItem>();
            if (shopItems.Count > 0) return;
            shopItems = new List<ShopItem>
            {
                new ShopItem { id = "mushroom", name = "蘑菇", item = "Mushroom", price = 3 },
                new ShopItem { id = "bandage", name = "绷带", item = "Bandage", price = 4 },
                new ShopItem { id = "flare", name = "信号棒", item = "Flare", price = 4 },
                new ShopItem { id = "lantern", name = "提灯", item = "Lantern", price = 6 },
                new ShopItem { id = "rope", name = "绳子", item = "Rope", price = 5 }
            };
        }

        private void SeedDefaultQuests()
        {
            // Quests are seeded only when the list is null or empty, so any saved list, even a
            // single entry, replaces both defaults.
            if (quests != null && quests.Count > 0) return;
            quests = new List<QuestEntry>
            {
                new QuestEntry { id = "short_clip", name = "看短视频", kind = "clip", pool = "pool_net", seconds = 15, coins = 3 },
                new QuestEntry { id = "long_clip", name = "看长视频", kind = "clip", pool = "pool_net", seconds = 60, coins = 12 }
            };
        }

        /// <summary>
        /// The id is matched ordinally and case-sensitively, and the first matching non-null quest
        /// is returned. The result is null for a null list, an empty id or no match.
        /// </summary>
        public QuestEntry FindQuest(string id)
        {
            if (quests == null || string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < quests.Count; i++)
                if (quests[i] != null && string.Equals(quests[i].id, id, StringComparison.Ordinal))
                    return quests[i];
            return null;
        }

        private void SeedDefaultPrizes()
        {
            // Prizes are seeded only when the list is null or empty. The defaults include a "debt"
            // kind alongside coins and item.
            if (lotteryPrizes != null && lotteryPrizes.Count > 0) return;
            lotteryPrizes = new List<PrizeEntry>
            {
                new PrizeEntry { kind = "coins", value = 1,   weight = 40, label = "+1 金币" },
                new PrizeEntry { kind = "coins", value = 5,   weight = 20, label = "+5 金币" },
                new PrizeEntry { kind = "coins", value = 20,  weight = 4,  label = "大奖 +20 金币" },
                new PrizeEntry { kind = "debt",  value = 10,  weight = 22, label = "-10 金币（负债）" },
                new PrizeEntry { kind = "item",  value = 1,   item = "Mushroom", weight = 14, label = "随机蘑菇" }
            };
        }

        /// <summary>
        /// Three reasons scale with extra, which is clamped so that a negative extra acts as 0, or
        /// as 1 for revive. For example, revive with extra 3 and reviveCost 1 costs 3, and with
        /// extra 0 it still costs 1. Unknown reasons cost 0.
        /// </summary>
        public int CostOf(string reason, int extra)
        {
            switch (reason)
            {
                case Reasons.Jump: return jumpCost;
                case Reasons.ItemPickup: return pickupCost;
                case Reasons.ItemUse: return useCost + Mathf.Max(0, extra) * rarityStep;
                case Reasons.Reach: return reachCost;
                case Reasons.Climb: return climbCost;
                case Reasons.Sprint: return sprintCost;
                case Reasons.Ping: return pingCost;
                case Reasons.Cook: return cookCost;
                case Reasons.Chest: return chestCost + Mathf.Max(0, extra) * chestLevelCost;
                case Reasons.Statue: return statueCost;
                case Reasons.Revive: return Mathf.Max(1, extra) * reviveCost;
                case Reasons.Settings: return settingsCost;
                case Reasons.StaminaUpgrade: return staminaUpgrade;
                case Reasons.StaminaRefill: return staminaRefillCost;
                case Reasons.UnlockStaminaRegen: return staminaRegenUnlockCost;
                case Reasons.UnlockSprint: return unlockSprint;
                case Reasons.UnlockClimb: return unlockClimb;
                case Reasons.UnlockRope: return unlockRope;
                case Reasons.UnlockVine: return unlockVine;
                case Reasons.Nickname: return nicknameCost;
                case Reasons.Assist: return assistCost;
                case Reasons.Injury: return injuryCost;
                case Reasons.Poison: return poisonCost;
                case Reasons.Cold: return coldCost;
                case Reasons.Hot: return hotCost;
                case Reasons.Curse: return curseCost;
                case Reasons.Spores: return sporesCost;
                case Reasons.Distance: return distanceCost;
                case Reasons.DeathCurtain: return deathCurtainCost;
                case Reasons.Spectate: return spectatePerMinute;
                case Reasons.SpectateSwitch: return spectateSwitchCost;
                case Reasons.Cosmetic: return cosmeticChangeCost;
                case Reasons.CosmeticUnlock: return cosmeticUnlockCost;
                case Reasons.Lottery: return lotteryCost;
                case Reasons.BannerHide: return bannerHideCost;
                case Reasons.Emote: return emoteCost;
                default: return 0;
            }
        }

        /// <summary>
        /// Prices come only from the explicit table unless chargeAllRpc is set. A method name that
        /// is not in the table costs 0, and the lookup uses the dictionary's default case-sensitive
        /// comparer.
        /// </summary>
        public int GetRpcPrice(string methodName)
        {
            if (chargeAllRpc) return rpcDefaultPrice;
            if (rpcPrices == null || string.IsNullOrEmpty(methodName)) return 0;
            int v;
            return rpcPrices.TryGetValue(methodName, out v) ? v : 0;
        }

        /// <summary>
        /// Makes a deep copy through a JSON round trip. Because Replace overwrites the seeded
        /// lists, the copy's collections match the source's, including empty ones. A null
        /// deserialisation result falls back to a fresh default config.
        /// </summary>
        public HostConfig Clone()
        {
            return JsonConvert.DeserializeObject<HostConfig>(JsonConvert.SerializeObject(this)) ?? new HostConfig();
        }

        public string ToPeerJson()
        {
            // Codes and removed bvids are cleared only on the copy, so redeem codes never reach
            // peers and the host's own lists stay intact.
            var c = Clone();
            c.codes = new List<RedeemCode>();
            c.removedBvids = new List<string>();
            return JsonConvert.SerializeObject(c);
        }

        /// <summary>
        /// Malformed JSON is logged through ModLog.Error and, like a null result, yields a default
        /// config. Null codes and rpcPrices become empty. Null or empty prizes and quests are
        /// replaced with the seeded defaults.
        /// </summary>
        public static HostConfig FromJson(string json)
        {
            try
            {
                var c = JsonConvert.DeserializeObject<HostConfig>(json);
                if (c != null)
                {
                    if (c.codes == null) c.codes = new List<RedeemCode>();
                    if (c.rpcPrices == null) c.rpcPrices = new Dictionary<string, int>();
                    if (c.lotteryPrizes == null || c.lotteryPrizes.Count == 0) c.lotteryPrizes = new HostConfig().lotteryPrizes;
                    if (c.shopItems == null) c.shopItems = new List<ShopItem>();
                    if (c.quests == null || c.quests.Count == 0) c.quests = new HostConfig().quests;
                    return c;
                }
            }
            catch (Exception e) { ModLog.Error("[配置] 解析失败: " + e.Message); }
            return new HostConfig();
        }

        /// <summary>
        /// With the defaults (minimum 5 s, 5 s per coin, cap 30 s), 4 s pays 0, 12 s pays 12/5 = 2,
        /// and 90 s is capped to 30 and pays 6. The minimum threshold is at least 1, and the cap is
        /// never below clipMinWatchSeconds.
        /// </summary>
        public int ClipRewardFor(int watchedSeconds)
        {
            if (watchedSeconds < Mathf.Max(1, clipMinWatchSeconds)) return 0;
            if (clipSecondsPerCoin <= 0) return Mathf.Max(0, clipCoins);
            int cap = Mathf.Max(clipMinWatchSeconds, clipMaxRewardSeconds);
            int counted = Mathf.Min(watchedSeconds, cap);
            return Mathf.Max(0, counted / clipSecondsPerCoin);
        }

        /// <summary>
        /// Null entries and entries with zero or negative weight are excluded, matching what
        /// RollPrize skips.
        /// </summary>
        public int TotalPrizeWeight()
        {
            int total = 0;
            if (lotteryPrizes == null) return 0;
            foreach (var p in lotteryPrizes)
                if (p != null && p.weight > 0) total += p.weight;
            return total;
        }

        /// <summary>
        /// The default weights 40, 20, 4, 22 and 14 total 100. A roll of 0–39 picks the first
        /// prize, 40–59 the second, 60–63 the third, 64–85 the fourth and 86–99 the fifth. The
        /// method returns null when no entry has a positive weight.
        /// </summary>
        public PrizeEntry RollPrize(System.Random rng)
        {
            int total = TotalPrizeWeight();
            if (total <= 0 || lotteryPrizes == null) return null;
            int roll = rng.Next(0, total);
            int acc = 0;
            foreach (var p in lotteryPrizes)
            {
                if (p == null || p.weight <= 0) continue;
                acc += p.weight;
                if (roll < acc) return p;
            }
            // This line is not reached when total > 0, because acc ends at exactly total.
            return lotteryPrizes[lotteryPrizes.Count - 1];
        }
    }
}
