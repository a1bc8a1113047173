/*
 * Gives the fixed string keys that name each chargeable action or purchase. They are passed as the
 * reason to HostConfig.CostOf, and DisplayName maps each one to its Chinese label for display.
 */
namespace PeakCoinMod
{
    public static class Reasons
    {
        /// <summary>
        /// These values are the case labels of both DisplayName and HostConfig.CostOf, so changing
        /// a string here changes what both switches match.
        /// </summary>
        public const string Jump = "jump";
        public const string ItemPickup = "pickup";
        public const string ItemUse = "use";
        public const string Reach = "reach";
        public const string Climb = "climb";
        public const string Sprint = "sprint";
        public const string Ping = "ping";
        public const string Cook = "cook";
        public const string Chest = "chest";
        public const string Statue = "statue";
        public const string Revive = "revive";
        public const string Assist = "assist";
        public const string Settings = "settings";
        /// <summary>
        /// The unlock and stamina keys price purchases, not actions. CostOf maps them to the
        /// unlockSprint…unlockVine, staminaUpgrade, staminaRefillCost and staminaRegenUnlockCost
        /// fields.
        /// </summary>
        public const string UnlockSprint = "unlock_sprint";
        public const string UnlockClimb = "unlock_climb";
        public const string UnlockRope = "unlock_rope";
        public const string UnlockVine = "unlock_vine";
        public const string StaminaUpgrade = "stamina_upgrade";
        public const string StaminaRefill = "stamina_refill";
        public const string UnlockStaminaRegen = "unlock_stamina_regen";
        public const string Nickname = "nickname";
        /// <summary>
        /// Injury through Spores price status effects. Cold, Hot and Spores default to a cost of 0
        /// in HostConfig, so they charge nothing unless configured.
        /// </summary>
        public const string Injury = "injury";
        public const string Poison = "poison";
        public const string Cold = "cold";
        public const string Hot = "hot";
        public const string Curse = "curse";
        public const string Spores = "spores";
        public const string Distance = "distance";
        /// <summary>
        /// Spectate is priced per minute through spectatePerMinute, and a spectate switch is priced
        /// separately per switch.
        /// </summary>
        public const string Spectate = "spectate";
        public const string SpectateSwitch = "spectate_switch";
        public const string DeathCurtain = "death_curtain";
        public const string Cosmetic = "cosmetic";
        public const string CosmeticUnlock = "cosmetic_unlock";
        /// <summary>
        /// Lottery's price is lotteryCost. The prize itself is drawn by HostConfig.RollPrize.
        /// </summary>
        public const string Lottery = "lottery";
        public const string BannerHide = "banner_hide";
        public const string Emote = "emote";
        /// <summary>
        /// Daily has a display name but no case in CostOf, so CostOf returns 0 for it.
        /// </summary>
        public const string Daily = "daily";

        /// <summary>
        /// A key without a case, such as Emote, or any unknown key is returned unchanged as its own
        /// label, and null returns null.
        /// </summary>
        public static string DisplayName(string reason)
        {
            switch (reason)
            {
                case Jump: return "跳跃";
                case ItemPickup: return "捡起物品";
                case ItemUse: return "使用道具";
                case Reach: return "伸手/拉人";
                case Climb: return "攀爬";
                case Sprint: return "冲刺";
                case Ping: return "中键标记";
                case Cook: return "营火交互";
                case Chest: return "开箱子";
                case Statue: return "开启雕像";
                case Revive: return "复活队友";
                case Assist: return "拉人/协助";
                case Settings: return "修改设置";
                case UnlockSprint: return "解锁疾跑";
                case UnlockClimb: return "解锁攀爬";
                case UnlockRope: return "解锁爬绳";
                case UnlockVine: return "解锁爬藤蔓";
                case StaminaUpgrade: return "提升体力上限";
                case StaminaRefill: return "体力回满";
                case UnlockStaminaRegen: return "解除体力恢复限制";
                case Nickname: return "修改小名";
                case Injury: return "受伤";
                case Poison: return "中毒";
                case Cold: return "寒冷";
                case Hot: return "灼热";
                case Curse: return "诅咒";
                case Spores: return "孢子";
                case Distance: return "移动距离";
                case Spectate: return "观战按分钟";
                case SpectateSwitch: return "切换观战";
                case DeathCurtain: return "移开死亡黑幕";
                case Cosmetic: return "换装";
                case CosmeticUnlock: return "解锁装扮";
                case Lottery: return "抽奖";
                case BannerHide: return "隐藏横幅";
                case Daily: return "每日扣费";
                default: return reason;
            }
        }
    }
}
