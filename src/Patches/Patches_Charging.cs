/*
 * Harmony patches put a coin price or an ability lock on the local player's actions. Most prefixes
 * let the original run unless ClientState.InRunCharging holds and the acting character is local.
 * They then hand the decision to ClientGate.TryCharge, whose result decides whether the original
 * runs; jump and pickup use CanAfford/Deny to check first and charge elsewhere. Lock patches read
 * ClientWallet's unlock flags once the config is ready and the wallet is locked. The rest free the
 * cursor for the HUD, filter other assemblies' RPCs and price RPCs by name.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakCoinMod.Patches
{
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Item), "Interact")]
    internal static class Patch_ItemPickup
    {
        /// <summary>
        /// Only checks the balance and charges nothing here. Interactions within 0.25 s of
        /// equipping a slot, with no free slot for this item, or that throw while reading those
        /// fields, pass unchecked.
        /// </summary>
        private static bool Prefix(Item __instance, Character interactor)
        {
            if (!ClientState.InRunCharging || interactor == null || !interactor.IsLocal) return true;
            try
            {
                if (interactor.refs.items.lastEquippedSlotTime + 0.25f > Time.time) return true;
                if (!interactor.player.HasEmptySlot(__instance.itemID)) return true;
            }
            catch { return true; }
            if (!ClientGate.CanAfford(Reasons.ItemPickup, 0))
            {
                ClientGate.Deny(Reasons.ItemPickup, 0, "捡起 " + SafeName(__instance));
                return false;
            }
            return true;
        }

        private static string SafeName(Item item)
        {
            try { return item.GetName(); } catch { return "物品"; }
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Item), "StartUsePrimary")]
    internal static class Patch_ItemUsePrimary
    {
        private static bool Prefix(Item __instance)
        {
            return ChargeUse(__instance);
        }

        /// <summary>
        /// Shared by primary and secondary use; LootData rarity cast to int is the price variant.
        /// If GetName throws after rarity was read, the catch resets it, so an item of rarity 2
        /// whose name fails is charged as rarity 0.
        /// </summary>
        internal static bool ChargeUse(Item item)
        {
            if (!ClientState.InRunCharging || item == null) return true;
            Character ch = item.holderCharacter;
            if (ch == null || !ch.IsLocal) return true;
            int rarity = 0;
            string nm = "道具";
            try
            {
                LootData loot = item.GetComponent<LootData>();
                if (loot != null) rarity = (int)loot.Rarity;
                nm = item.GetName();
            }
            catch { rarity = 0; }
            return ClientGate.TryCharge(Reasons.ItemUse, rarity, "使用 " + nm);
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Item), "StartUseSecondary")]
    internal static class Patch_ItemUseSecondary
    {
        private static bool Prefix(Item __instance)
        {
            return Patch_ItemUsePrimary.ChargeUse(__instance);
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Campfire), "Interact_CastFinished")]
    internal static class Patch_Cooking
    {
        private static bool Prefix(Campfire __instance, Character interactor)
        {
            if (!ClientState.InRunCharging || interactor == null || !interactor.IsLocal) return true;
            return ClientGate.TryCharge(Reasons.Cook, 0, "营火交互");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Luggage), "Interact_CastFinished")]
    internal static class Patch_Luggage
    {
        private static bool Prefix(Luggage __instance, Character interactor)
        {
            if (!ClientState.InRunCharging || interactor == null || !interactor.IsLocal) return true;
            // Respawn chests are priced by how many characters are down (dead, passed out or fully
            // passed out), with a floor of 1. Two downed teammates give variant 2; none, or an
            // exception while counting, gives 1.
            if (__instance is RespawnChest)
            {
                int deaths = 0;
                try
                {
                    List<Character> all = Character.AllCharacters;
                    for (int i = 0; i < all.Count; i++)
                    {
                        Character c = all[i];
                        if (c == null) continue;
                        if (c.data.dead || c.data.fullyPassedOut || c.data.passedOut) deaths += 1;
                    }
                }
                catch { deaths = 0; }
                return ClientGate.TryCharge(Reasons.Revive, Mathf.Max(1, deaths), "复活场地");
            }
            // Cursed luggage uses variant 1, every other chest variant 0.
            int rarity = (__instance is LuggageCursed) ? 1 : 0;
            return ClientGate.TryCharge(Reasons.Chest, rarity, "开启箱子");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Peak.ScoutStatue), "Interact_CastFinished")]
    internal static class Patch_Statue
    {
        private static bool Prefix(Peak.ScoutStatue __instance, Character interactor)
        {
            if (!ClientState.InRunCharging || interactor == null || !interactor.IsLocal) return true;
            return ClientGate.TryCharge(Reasons.Statue, 0, "开启雕像");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterGrabbing), "RPCA_StartReaching")]
    internal static class Patch_ReachCost
    {
        /// <summary>
        /// Reads the private "character" field; the carry, jump, sprint, climb, rope and vine
        /// patches below use the same field-ref pattern.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterGrabbing, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterGrabbing, Character>("character");

        private static bool Prefix(CharacterGrabbing __instance)
        {
            if (!ClientState.InRunCharging || __instance == null) return true;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || !ch.IsLocal) return true;
            return ClientGate.TryCharge(Reasons.Reach, 0, "伸手/拉人");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
    internal static class Patch_Assist_Carry
    {
        private static readonly AccessTools.FieldRef<CharacterCarrying, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterCarrying, Character>("character");

        private static bool Prefix(CharacterCarrying __instance)
        {
            if (!ClientState.InRunCharging) return true;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || !ch.IsLocal) return true;
            return ClientGate.TryCharge(Reasons.Assist, 0, "扛起队友");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(RescueHook), "RPCA_RescueCharacter")]
    internal static class Patch_Assist_Rescue
    {
        private static bool Prefix(RescueHook __instance)
        {
            if (!ClientState.InRunCharging || __instance == null || __instance.photonView == null) return true;
            // Rescue has no character to test, so ownership of the hook's PhotonView decides
            // whether the local player pays.
            if (!__instance.photonView.IsMine) return true;
            return ClientGate.TryCharge(Reasons.Assist, 0, "拉人");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(EmoteWheel), "Choose")]
    internal static class Patch_EmoteCost
    {
        /// <summary>
        /// Every decision, including whether any charge applies, is left to ClientGate.TryCharge.
        /// </summary>
        private static bool Prefix()
        {
            return ClientGate.TryCharge(Reasons.Emote, 0, "使用表情");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterMovement), "TryToJump")]
    internal static class Patch_Jump_Block
    {
        private static readonly AccessTools.FieldRef<CharacterMovement, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterMovement, Character>("character");
        private static readonly System.Reflection.MethodInfo OutOfStaminaMethod =
            AccessTools.Method(typeof(Character), "OutOfStamina", null, null);
        private static readonly System.Reflection.MethodInfo CheckJumpMethod =
            AccessTools.Method(typeof(Character), "CheckJump", null, null);

        /// <summary>
        /// Jumping is split in two: this prefix refuses an unaffordable jump, and Patch_Jump_Charge
        /// takes the coins after OnJump. Checking only when WouldJump is true keeps TryToJump calls
        /// that pass none of its tests from producing denials.
        /// </summary>
        private static bool Prefix(CharacterMovement __instance)
        {
            if (!ClientState.InRunCharging) return true;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || !ch.IsLocal) return true;
            if (!WouldJump(ch)) return true;
            if (ClientGate.CanAfford(Reasons.Jump, 0)) return true;
            ClientGate.Deny(Reasons.Jump, 0, "跳跃");
            return false;
        }

        /// <summary>
        /// Returns true only when every test holds. There must be a jump left, an extra jump, or a
        /// struggle with stamina, and CheckJump must pass. The character must have been grounded
        /// within 0.2 s unless it has extra jumps or is struggling. At least 0.1 s must have passed
        /// since the last jump, or 0.3 s without extra jumps, and no jump may be charging. Example:
        /// sinceJump 0.2 with extraJumps 0 returns false.
        /// </summary>
        private static bool WouldJump(Character c)
        {
            CharacterData d = c.data;
            bool struggle = c.refs.afflictions.isStruggling && !OutOfStamina(c);
            if (!((d.jumpsRemaining > 0 || d.extraJumps > 0) || struggle)) return false;
            if (!(CheckJump(c))) return false;
            if (!(d.sinceGrounded <= 0.2f || d.extraJumps > 0 || struggle)) return false;
            if (d.sinceJump < 0.1f) return false;
            if (d.sinceJump < 0.3f && d.extraJumps <= 0) return false;
            return !d.chargingJump;
        }

        /// <summary>
        /// A missing or throwing OutOfStamina counts as not out of stamina, and a missing or
        /// throwing CheckJump counts as passed, so reflection failures lean towards treating the
        /// jump as real.
        /// </summary>
        private static bool OutOfStamina(Character c)
        {
            try { return OutOfStaminaMethod != null && (bool)OutOfStaminaMethod.Invoke(c, null); }
            catch { return false; }
        }

        private static bool CheckJump(Character c)
        {
            try { return CheckJumpMethod == null || (bool)CheckJumpMethod.Invoke(c, null); }
            catch { return true; }
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Character), "OnJump")]
    internal static class Patch_Jump_Charge
    {
        /// <summary>
        /// Takes the coins that Patch_Jump_Block checked; jumps of remote characters are ignored.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance == null || !__instance.IsLocal) return;
            ClientGate.TryCharge(Reasons.Jump, 0, "跳跃");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Character), "CheckSprint")]
    internal static class Patch_Sprint_Lock
    {
        /// <summary>
        /// While abilities are locked and sprint is not bought, CheckSprint reports false and the
        /// original never runs. Until the config is ready, nothing is blocked.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __result)
        {
            if (!ClientState.InRunCharging || !ClientConfig.Ready) return true;
            if (__instance == null || !__instance.IsLocal) return true;
            if (ClientWallet.Locked && !ClientWallet.SprintUnlocked)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterMovement), "Update")]
    internal static class Patch_Sprint_Charge
    {
        private static readonly AccessTools.FieldRef<CharacterMovement, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterMovement, Character>("character");
        /// <summary>
        /// Last seen sprint state per CharacterMovement instance id, so the charge fires on each
        /// false-to-true edge rather than every frame.
        /// </summary>
        private static readonly Dictionary<int, bool> WasSprinting = new Dictionary<int, bool>();
        private static float _lastDeny;

        private static void Postfix(CharacterMovement __instance)
        {
            if (!ClientState.InRunCharging || __instance == null) return;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || ch.data == null || !ch.IsLocal) return;
            int id = __instance.GetInstanceID();
            bool now = ch.data.isSprinting;
            bool was;
            WasSprinting.TryGetValue(id, out was);
            // On a new sprint with a positive price, an unaffordable wallet clears the flag at
            // once, and the denial shows at most every 1.5 s of unscaled time. Otherwise TryCharge
            // takes the price; a price of 0 skips both.
            if (now && !was)
            {
                int price = ClientConfig.Price(Reasons.Sprint, 0);
                if (price > 0 && !ClientWallet.CanAfford(price))
                {
                    ch.data.isSprinting = false;
                    if (Time.unscaledTime - _lastDeny > 1.5f) { _lastDeny = Time.unscaledTime; ClientGate.Deny(Reasons.Sprint, 0, "冲刺"); }
                }
                else if (price > 0) ClientGate.TryCharge(Reasons.Sprint, 0, "冲刺");
            }
            // Stores the state after any forced stop, so a refused sprint leaves false and the
            // next frame the game sprints counts as a fresh attempt.
            WasSprinting[id] = ch.data.isSprinting;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterClimbing), "StartClimbRpc")]
    internal static class Patch_Climb_Cost
    {
        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

        /// <summary>
        /// Charged when a climb starts; whether climbing is allowed at all is decided by
        /// Patch_Climb_Lock.
        /// </summary>
        private static bool Prefix(CharacterClimbing __instance)
        {
            if (!ClientState.InRunCharging || __instance == null) return true;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || !ch.IsLocal) return true;
            return ClientGate.TryCharge(Reasons.Climb, 0, "攀爬");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterClimbing), "CanClimb")]
    internal static class Patch_Climb_Lock
    {
        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

        /// <summary>
        /// With abilities locked and climbing not bought, CanClimb returns false silently, unlike
        /// the rope and vine locks, which show a denial.
        /// </summary>
        private static bool Prefix(CharacterClimbing __instance, ref bool __result)
        {
            if (!ClientState.InRunCharging || !ClientConfig.Ready || !ClientWallet.Locked) return true;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || !ch.IsLocal) return true;
            if (ClientWallet.ClimbUnlocked) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterRopeHandling), "GrabRopeRpc")]
    internal static class Patch_Rope_Lock
    {
        private static readonly AccessTools.FieldRef<CharacterRopeHandling, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterRopeHandling, Character>("character");

        /// <summary>
        /// Skipping GrabRopeRpc keeps the local character off the rope and shows the unlock_rope
        /// price as the reason.
        /// </summary>
        private static bool Prefix(CharacterRopeHandling __instance)
        {
            if (!ClientState.InRunCharging || !ClientConfig.Ready || !ClientWallet.Locked) return true;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || !ch.IsLocal) return true;
            if (ClientWallet.RopeUnlocked) return true;
            ClientGate.Deny(Reasons.UnlockRope, 0, "爬绳子");
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterVineClimbing), "GrabVineRpc")]
    internal static class Patch_Vine_Lock
    {
        private static readonly AccessTools.FieldRef<CharacterVineClimbing, Character> CharacterRef =
            AccessTools.FieldRefAccess<CharacterVineClimbing, Character>("character");

        private static bool Prefix(CharacterVineClimbing __instance)
        {
            if (!ClientState.InRunCharging || !ClientConfig.Ready || !ClientWallet.Locked) return true;
            Character ch = CharacterRef.Invoke(__instance);
            if (ch == null || !ch.IsLocal) return true;
            if (ClientWallet.VineUnlocked) return true;
            ClientGate.Deny(Reasons.UnlockVine, 0, "爬藤蔓");
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Character), "GetMaxStamina")]
    internal static class Patch_Stamina_Cap
    {
        /// <summary>
        /// Lowers max stamina to the bought fraction but never raises it: 1.0 with StaminaFraction
        /// 0.5 becomes 0.5, while 0.4 stays 0.4.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            if (!ClientState.InRunCharging || !ClientConfig.Ready || !ClientWallet.Locked) return;
            if (__instance == null || !__instance.IsLocal) return;
            float cap = ClientWallet.StaminaFraction;
            if (cap < __result) __result = cap;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Character), "CanRegenStamina")]
    internal static class Patch_Stamina_RegenLock
    {
        /// <summary>
        /// Applies only when the config's staminaRegenLocked flag is set; with no config,
        /// regeneration is left to the game.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __result)
        {
            if (!ClientState.InRunCharging) return true;
            if (__instance == null || !__instance.IsLocal) return true;
            HostConfig cfg = ClientConfig.Cfg;
            if (cfg == null || !cfg.staminaRegenLocked) return true;
            if (ClientWallet.StaminaRegenUnlocked) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(PhotonView), "RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) })]
    internal static class Patch_OtherModRpcBlock
    {
        // Assembly names already logged, so each blocked assembly is warned about once however
        // many RPCs it sends.
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static bool Prefix(string methodName)
        {
            if (!ModRuntime.Active) return true;
            // Uses the host's settings when a local context exists, otherwise the config received
            // as a client.
            HostConfig cfg = ModContext.Local != null ? Host.HostPlugin.Settings : ClientConfig.Cfg;
            if (cfg == null || !cfg.blockOtherModRpcs) return true;
            string caller = CallerAssembly();
            if (caller == null) return true;
            // The game, this mod, Photon, BepInEx, Harmony and System assemblies may always send,
            // and an unidentified caller (null) is let through.
            if (caller == "Assembly-CSharp" || caller == "PeakCoinMod"
                || caller.StartsWith("Photon", StringComparison.Ordinal)
                || caller.StartsWith("BepInEx", StringComparison.Ordinal)
                || caller == "0Harmony"
                || caller.StartsWith("System", StringComparison.Ordinal)) return true;
            if (Warned.Add(caller)) ModContext.LogWarn("[模组] 已拦截其它模组的 RPC：" + caller + " → " + methodName);
            return false;
        }

        // Walks the stack from the innermost frame and skips this mod, Harmony and Photon's own
        // assemblies. It returns the first other assembly name; frames without a declaring type
        // are passed over, and any exception yields null.
        private static string CallerAssembly()
        {
            try
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(false);
                for (int i = 0; i < st.FrameCount; i++)
                {
                    System.Reflection.MethodBase m = st.GetFrame(i) != null ? st.GetFrame(i).GetMethod() : null;
                    Type t = m != null ? m.DeclaringType : null;
                    if (t == null) continue;
                    string asm = t.Assembly.GetName().Name;
                    if (asm == "PeakCoinMod" || asm == "0Harmony" || asm == "HarmonyX"
                        || asm == "PhotonUnityNetworking" || asm == "Photon3Unity3D") continue;
                    return asm;
                }
            }
            catch { }
            return null;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class Patch_DamagePenalty
    {
        /// <summary>
        /// Time of the last penalty per reason, so each kind of harm is penalised at most once per
        /// 2 s of unscaled time.
        /// </summary>
        private static readonly Dictionary<string, float> LastCharge = new Dictionary<string, float>();

        private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount)
        {
            if (amount <= 0f || !ClientState.InRunCharging) return;
            Character ch = __instance != null ? __instance.character : null;
            if (ch == null || !ch.IsLocal) return;
            string reason = MapReason(statusType);
            if (reason == null) return;
            // Example: a cold hit at 10.0 s charges, one at 11.0 s is ignored, and one at 12.1 s
            // charges again. An unseen reason reads 0, so hits in the first 2 s of unscaled time
            // are ignored too.
            float last;
            LastCharge.TryGetValue(reason, out last);
            if (Time.unscaledTime - last < 2f) return;
            LastCharge[reason] = Time.unscaledTime;
            ClientGate.Penalty(reason, Reasons.DisplayName(reason));
        }

        /// <summary>
        /// Matches the enum by name; any status not listed returns null and carries no penalty.
        /// </summary>
        private static string MapReason(CharacterAfflictions.STATUSTYPE type)
        {
            switch (type.ToString())
            {
                case "Injury": return Reasons.Injury;
                case "Poison": return Reasons.Poison;
                case "Cold": return Reasons.Cold;
                case "Hot": return Reasons.Hot;
                case "Curse": return Reasons.Curse;
                case "Spores": return Reasons.Spores;
                default: return null;
            }
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(PassportManager), "SetOption")]
    internal static class Patch_CosmeticCost
    {
        private static float _last;

        /// <summary>
        /// Airport phase only; options are keyed by type and name. The price is the swap fee plus
        /// the unlock fee on first use: with swap 5 and unlock 20, a new outfit costs 25 and later
        /// picks cost 5. Calls within 0.3 s of the last charged change pass free.
        /// </summary>
        private static bool Prefix(CustomizationOption option)
        {
            if (!ClientState.AirportCharging || option == null) return true;
            if (Time.unscaledTime - _last < 0.3f) return true;
            string key = option.type.ToString() + ":" + option.name;
            bool unlocked = ClientWallet.IsCosmeticUnlocked(key);
            int swap = ClientConfig.Price(Reasons.Cosmetic, 0);
            int fee = unlocked ? 0 : ClientConfig.Price(Reasons.CosmeticUnlock, 0);
            int cost = swap + fee;
            if (!ClientWallet.CanAfford(cost))
            {
                ClientGate.Deny(unlocked ? Reasons.Cosmetic : Reasons.CosmeticUnlock, 0, "换装 " + key);
                return false;
            }
            // The local balance drops before the spend is queued for the network. The key is then
            // recorded as unlocked, so later picks of it pay only the swap fee.
            ClientWallet.Deduct(cost);
            ClientNet.QueueSpend(cost, false);
            ClientWallet.UnlockCosmetic(key);
            ClientHistory.Add(unlocked ? "换装" : "解锁装扮", -cost);
            _last = Time.unscaledTime;
            ClientHud.Toast(unlocked ? "换装 -" + cost + " 金币。" : "解锁并换上该装扮 -" + cost + " 金币。", 3f);
            return true;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(MountainProgressHandler), "SetSegmentComplete")]
    internal static class Patch_SegmentReset
    {
        private static int _lastSegment = -1;
        private static string _lastRun = "";

        /// <summary>
        /// Forwards each segment once per run: a new id from RunSession.Poll resets the memory, and
        /// a segment no higher than the last forwarded is ignored. Example: 1, 2, 2, 1 forwards 1
        /// and 2 only.
        /// </summary>
        private static void Postfix(int segment)
        {
            if (!ClientConfig.Ready) return;
            string run = RunSession.Poll();
            if (!string.Equals(run, _lastRun, StringComparison.Ordinal))
            {
                _lastRun = run;
                _lastSegment = -1;
            }
            if (segment <= _lastSegment) return;
            _lastSegment = segment;
            ClientGate.OnSegmentChanged(segment);
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(MountainProgressHandler), "JumpToSegment")]
    internal static class Patch_SegmentJumpReset
    {
        /// <summary>
        /// Jumps to a segment are forwarded every time, without the per-run check above.
        /// </summary>
        private static void Postfix(int segment)
        {
            if (!ClientConfig.Ready) return;
            ClientGate.OnSegmentChanged(segment);
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(SettingsHandler), "SaveSetting")]
    internal static class Patch_SettingsCost
    {
        private static float _last;

        /// <summary>
        /// After a charged save, further saves within 0.5 s go through free, so several settings
        /// saved together cost one charge. A refused charge stops the save.
        /// </summary>
        private static bool Prefix(Zorro.Settings.Setting setting)
        {
            if (setting == null || !ClientState.InRunCharging) return true;
            if (Time.unscaledTime - _last < 0.5f) return true;
            if (!ClientGate.TryCharge(Reasons.Settings, 0, "修改设置")) return false;
            _last = Time.unscaledTime;
            return true;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(PointPinger), "DoPing")]
    internal static class Patch_PingCost
    {
        /// <summary>
        /// Only pings whose pinger belongs to the local character are charged.
        /// </summary>
        private static bool Prefix(PointPinger __instance)
        {
            if (!ClientState.InRunCharging || __instance == null) return true;
            Character ch = __instance.character;
            if (ch == null || !ch.IsLocal) return true;
            return ClientGate.TryCharge(Reasons.Ping, 0, "标记");
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CursorHandler), "Update")]
    internal static class Patch_CursorForUi
    {
        /// <summary>
        /// The same cursor override as the host panel's, driven by ClientHud.CursorNeeded instead.
        /// </summary>
        private static bool Prefix()
        {
            if (!ClientHud.CursorNeeded) return true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Character), "CanDoInput")]
    internal static class Patch_BlockInputForUi
    {
        private static void Postfix(ref bool __result)
        {
            if (ClientHud.CursorNeeded) __result = false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(GUIManager), "UpdatePaused")]
    internal static class Patch_BlockPauseForUi
    {
        /// <summary>
        /// Skipping UpdatePaused keeps pause handling from reacting while the HUD holds the cursor.
        /// </summary>
        private static bool Prefix()
        {
            return !ClientHud.CursorNeeded;
        }
    }

    /// <summary>
    /// Patches the same RPC overload as Patch_OtherModRpcBlock; either prefix returning false is
    /// enough to stop the send.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(PhotonView), "RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) })]
    internal static class Patch_RpcCost_Target
    {
        // Every named PhotonView.RPC goes through ClientGate.TryChargeRpc, whose false result
        // cancels the send.
        private static bool Prefix(string methodName)
        {
            return ClientGate.TryChargeRpc(methodName);
        }
    }
}
