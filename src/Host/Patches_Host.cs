/*
 * Host-side patches: while the host panel (HostUI) is open, three of them free the cursor, refuse
 * character input and skip pause handling. The fourth makes the master client check each human
 * player's pickup through HostAuthority first. The fifth settles the boarding gate on the master
 * client when the run's end-of-run boarding starts.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakCoinMod.Host
{
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CursorHandler), "Update")]
    internal static class Patch_HostCursor
    {
        /// <summary>
        /// Returning false skips CursorHandler.Update, so it cannot relock or hide the cursor set
        /// just above.
        /// </summary>
        private static bool Prefix()
        {
            if (!HostUI.IsOpen) return true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Character), "CanDoInput")]
    internal static class Patch_HostInput
    {
        private static void Postfix(ref bool __result)
        {
            if (HostUI.IsOpen) __result = false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(GUIManager), "UpdatePaused")]
    internal static class Patch_HostPause
    {
        private static bool Prefix()
        {
            return !HostUI.IsOpen;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Item), "RequestPickup")]
    internal static class Patch_PickupChargeHost
    {
        /// <summary>
        /// Bots, missing or ownerless views and lookup exceptions fall through to the normal
        /// pickup. On refusal, the requester's actor number gets the reason and the pickup is
        /// dropped.
        /// </summary>
        private static bool Prefix(PhotonView characterView)
        {
            if (!PhotonNetwork.IsMasterClient || characterView == null) return true;
            Character who = null;
            try { who = characterView.GetComponent<Character>(); } catch { return true; }
            if (who == null || who.isBot || who.photonView == null || who.photonView.Owner == null) return true;
            int actor = who.photonView.Owner.ActorNumber;
            string why;
            if (!HostAuthority.TryHostPickup(actor, out why))
            {
                HostAuthority.Notice(actor, why);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(RunManager), "RPCA_BoardPlane")]
    internal static class Patch_BoardingGate
    {
        private static void Prefix()
        {
            if (PhotonNetwork.IsMasterClient) HostAuthority.SettleEndGate();
        }
    }
}
