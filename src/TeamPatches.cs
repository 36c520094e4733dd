/*
 * Two Harmony prefixes that turn team membership into friendly-fire rules. One replaces the attack
 * check so players on the same playable team cannot attack each other. The other drops incoming
 * damage messages whose sender shares the local player's team.
 */
using HarmonyLib;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

namespace FusionTeams;

[HarmonyPatch(typeof(NetworkCombatManager), nameof(NetworkCombatManager.CanAttack))]
internal static class TeamFriendlyFirePatch
{
    [HarmonyPrefix]
    private static bool Prefix(NetworkPlayer player, ref bool __result)
    {
        bool localHasTeam = TeamState.TryGetLocalTeam(out string localTeam);
        bool targetHasTeam = TeamState.TryGetTeam(player, out string targetTeam);
        bool sameTeam = localHasTeam && targetHasTeam && localTeam == targetTeam;

        // The prefix always returns false, so the original CanAttack never runs. Both on Red gives
        // false; Red against no team, or no team on either side, gives true.
        __result = !sameTeam;
        return false;
    }
}

[HarmonyPatch(typeof(PlayerRepDamageMessage), nameof(PlayerRepDamageMessage.OnHandleMessage))]
internal static class IncomingTeamDamagePatch
{
    private static bool _loggedBlockedHit;

    [HarmonyPrefix]
    private static bool Prefix(ReceivedMessage received)
    {
        byte? senderId = received.Sender;
        // Messages without a sender are always handled normally.
        if (!senderId.HasValue)
            return true;

        PlayerID sender = PlayerIDManager.GetPlayerID(senderId.Value);
        if (!TeamState.TryGetTeam(sender, out string senderTeam)
         || !TeamState.TryGetLocalTeam(out string localTeam))
            return true;

        if (senderTeam != localTeam)
            return true;

        // The static flag limits this log to the first blocked hit for as long as the process
        // runs.
        if (!_loggedBlockedHit)
        {
            _loggedBlockedHit = true;
            MelonLogger.Msg("Blocked a same-team Fusion damage message.");
        }

        return false;
    }
}
