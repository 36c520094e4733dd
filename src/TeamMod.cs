/*
 * Adds a "Fusion Teams" page to BoneMenu where the local player joins Red or Blue or leaves their
 * team, and recolors every player's nametag to match their team. A button click only records a
 * pending choice. OnUpdate retries writing it into the local player's metadata each frame until
 * the write succeeds, and a successful write starts a 40-second lock on further changes. Four
 * times a second, OnUpdate refreshes the button labels with the countdown or current team. It then
 * recolors nametags through reflection on a non-public field, keeping each player's own color so
 * it can be restored when they stop being on a team.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using LabFusion.Entities;
using LabFusion.Player;
using LabFusion.UI.Popups;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(FusionTeams.TeamMod), "Fusion Teams", "1.0.0", "Fusion Teams developers")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace FusionTeams;

public sealed class TeamMod : MelonMod
{
    /// <summary>
    /// If the field or its Color property cannot be found, these stay null and RefreshTeamColors
    /// does nothing.
    /// </summary>
    private static readonly FieldInfo NameTagField = typeof(NetworkPlayer).GetField("_nametag", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly PropertyInfo NameTagColorProperty = NameTagField?.FieldType.GetProperty("Color", BindingFlags.Instance | BindingFlags.Public);

    /// <summary>
    /// Seconds of unscaled time, so changing the time scale does not stretch or shrink the lock.
    /// </summary>
    private const float TeamChangeLockDuration = 40.0f;

    /// <summary>
    /// The pending choice: a team name, or _pendingLeave set; a new click clears the other. When
    /// both are empty there is nothing to publish.
    /// </summary>
    private string _pendingTeam;
    private bool _pendingLeave;
    private bool _menuCreated;
    private float _teamChangeLockedUntil;
    /// <summary>
    /// -1 means no countdown is on the labels, so the next locked refresh always rewrites them.
    /// </summary>
    private int _lastDisplayedLockSeconds = -1;
    private FunctionElement _joinRedButton;
    private FunctionElement _joinBlueButton;
    private FunctionElement _leaveTeamButton;
    private float _nextVisualRefresh;
    /// <summary>
    /// Keyed by the player's small ID; holds the color to put back when that player no longer has a
    /// team.
    /// </summary>
    private readonly Dictionary<byte, Color> _savedNametagColors = new();

    public override void OnInitializeMelon()
    {
        new Harmony("FusionTeams").PatchAll(Assembly.GetExecutingAssembly());
    }

    public override void OnUpdate()
    {
        // Page.Root can be null until BoneMenu is ready, so menu creation is retried each frame
        // and done once.
        if (!_menuCreated && Page.Root != null)
            CreateMenu();
        // Runs every frame, so a choice made before the local metadata is valid is published once
        // it becomes valid.
        PublishPendingChoice();
        if (Time.unscaledTime >= _nextVisualRefresh)
        {
            // Limits label and nametag work to about four times a second.
            _nextVisualRefresh = Time.unscaledTime + 0.25f;
            RefreshTeamMenuLabels();
            RefreshTeamColors();
        }
    }

    private void CreateMenu()
    {
        Page teamsPage = Page.Root.CreatePage("Fusion Teams", Color.cyan);
        _joinRedButton = teamsPage.CreateFunction("Join Red", Color.red, () => SelectTeam(TeamState.Red));
        _joinBlueButton = teamsPage.CreateFunction("Join Blue", Color.blue, () => SelectTeam(TeamState.Blue));
        _leaveTeamButton = teamsPage.CreateFunction("Leave Team", Color.white, LeaveTeam);
        RefreshTeamMenuLabels();
        _menuCreated = true;
        LoggerInstance.Msg("Team choices added to BoneMenu.");
    }

    private void SelectTeam(string team)
    {
        // The lock is checked first, so a locked player sees the countdown even when clicking
        // their own team.
        if (IsTeamChangeLocked())
        {
            ShowTeamChangeLock();
            return;
        }

        // Choosing the current team is rejected before anything is queued, so it does not restart
        // the lock.
        if (TryGetCurrentTeamValue(out string current) && string.Equals(current, team, StringComparison.Ordinal))
        {
            ShowInfo("You are already on " + team + " team.");
            return;
        }

        _pendingTeam = team;
        _pendingLeave = false;
        PublishPendingChoice();
    }

    private void LeaveTeam()
    {
        if (IsTeamChangeLocked())
        {
            ShowTeamChangeLock();
            return;
        }

        // "Unassigned" covers a missing key, the "None" value and any value other than Red or
        // Blue.
        if (!TryGetCurrentTeamValue(out string current) || !TeamState.IsPlayableTeam(current))
        {
            ShowInfo("You are already unassigned.");
            return;
        }

        _pendingTeam = null;
        _pendingLeave = true;
        PublishPendingChoice();
    }

    private void PublishPendingChoice()
    {
        if (_pendingTeam == null && !_pendingLeave)
            return;

        PlayerMetadata metadata = LocalPlayer.Metadata;
        if (metadata is not { IsValid: true, Metadata: not null })
            return;

        // Leaving writes "None" rather than removing the key, and "None" is not treated as a
        // playable team.
        bool succeeded = _pendingLeave
            ? metadata.Metadata.TrySetMetadata(TeamState.MetadataKey, TeamState.NoTeam)
            : metadata.Metadata.TrySetMetadata(TeamState.MetadataKey, _pendingTeam);

        // On failure the pending choice is kept and the lock is not started; the next OnUpdate
        // tries again.
        if (succeeded)
        {
            LoggerInstance.Msg(_pendingLeave ? "Left the team." : "Joined team " + _pendingTeam + ".");
            // For example, a success at 100 s unscaled time locks changes until 140 s.
            _teamChangeLockedUntil = Time.unscaledTime + TeamChangeLockDuration;
            _lastDisplayedLockSeconds = -1;
            // The next label refresh replaces this with the locked countdown until the lock ends.
            SetLeaveButtonLabel(_pendingLeave ? "No Team — free-for-all" : "Leave " + _pendingTeam + " Team");
            _pendingTeam = null;
            _pendingLeave = false;
        }
    }

    private void SetLeaveButtonLabel(string label)
    {
        if (_leaveTeamButton != null)
            _leaveTeamButton.ElementName = label;
    }

    private bool IsTeamChangeLocked() => Time.unscaledTime < _teamChangeLockedUntil;

    /// <summary>
    /// Returns the raw stored value, which may be "None" or another non-team string.
    /// </summary>
    private bool TryGetCurrentTeamValue(out string team)
    {
        team = null;
        return LocalPlayer.Metadata is { IsValid: true, Metadata: not null }
            && LocalPlayer.Metadata.Metadata.TryGetMetadata(TeamState.MetadataKey, out team);
    }

    private void RefreshTeamMenuLabels()
    {
        if (_joinRedButton == null || _joinBlueButton == null || _leaveTeamButton == null)
            return;

        // CeilToInt rounds up, so 12.3 s left shows as 13. Before any change, the lock time is 0,
        // so the result is negative and the labels stay unlocked.
        int remainingSeconds = Mathf.CeilToInt(_teamChangeLockedUntil - Time.unscaledTime);
        if (remainingSeconds > 0)
        {
            // During the lock the labels are rewritten only when the whole-second count changes.
            if (remainingSeconds != _lastDisplayedLockSeconds)
            {
                _joinRedButton.ElementName = "Join Red (locked " + remainingSeconds + "s)";
                _joinBlueButton.ElementName = "Join Blue (locked " + remainingSeconds + "s)";
                _leaveTeamButton.ElementName = "Change Team (locked " + remainingSeconds + "s)";
                _lastDisplayedLockSeconds = remainingSeconds;
            }

            return;
        }

        _lastDisplayedLockSeconds = -1;
        _joinRedButton.ElementName = "Join Red";
        _joinBlueButton.ElementName = "Join Blue";
        _leaveTeamButton.ElementName = TryGetCurrentTeamValue(out string currentTeam) && TeamState.IsPlayableTeam(currentTeam) ? "Leave " + currentTeam + " Team" : "No Team — free-for-all";
    }

    private void ShowTeamChangeLock()
    {
        int seconds = Mathf.CeilToInt(_teamChangeLockedUntil - Time.unscaledTime);
        if (seconds < 1)
            seconds = 1;

        Notification notification = new()
        {
            Tag = "FusionTeams.TeamChangeLock",
            Title = new NotificationText("Team change locked"),
            Message = new NotificationText("You can change teams in " + seconds + " seconds."),
            ShowPopup = true,
            PopupLength = 3,
            Type = NotificationType.WARNING,
            SaveToMenu = false,
        };

        Notifier.Send(notification);
    }

    private void ShowInfo(string message)
    {
        Notification notification = new()
        {
            Tag = "FusionTeams.TeamInfo",
            Title = new NotificationText("Fusion Teams"),
            Message = new NotificationText(message),
            ShowPopup = true,
            PopupLength = 2,
            Type = NotificationType.INFORMATION,
            SaveToMenu = false,
        };

        Notifier.Send(notification);
    }

    /// <summary>
    /// Only playable teams get a team color. Players without one get back their settings color, or
    /// the color saved when they were first recolored.
    /// </summary>
    private void RefreshTeamColors()
    {
        if (NameTagField == null || NameTagColorProperty == null)
            return;

        foreach (NetworkPlayer networkPlayer in NetworkPlayer.Players)
        {
            // Each player has their own try, so one failing nametag does not stop the others; each
            // failure logs a warning on every pass.
            try
            {
                if (networkPlayer == null || networkPlayer.PlayerID == null || !networkPlayer.PlayerID.IsValid)
                    continue;

                object nametagMono = NameTagField.GetValue(networkPlayer);
                if (nametagMono == null)
                    continue;

                // The pattern both unboxes the reflected value and skips a nametag whose Color is
                // not a Color.
                if (NameTagColorProperty.GetValue(nametagMono, null) is not Color previousColor)
                    continue;

                byte playerId = networkPlayer.PlayerID.SmallID;
                if (TeamState.TryGetTeam(networkPlayer, out string team))
                {
                    // Player settings, when present, give the color to restore and refresh it each
                    // pass. Otherwise the first color seen is saved once, and ContainsKey stops
                    // the team color painted later from replacing it.
                    if (networkPlayer.playerSettings != null)
                        _savedNametagColors[playerId] = networkPlayer.playerSettings.NametagColor;
                    else if (!_savedNametagColors.ContainsKey(playerId))
                        _savedNametagColors[playerId] = previousColor;

                    Color desiredColor = TeamState.ColorFor(team);
                    // Writes only on a change, avoiding a setter call every pass.
                    if (previousColor != desiredColor)
                        NameTagColorProperty.SetValue(nametagMono, desiredColor, null);
                }
                else
                {
                    Color originalColor;
                    if (networkPlayer.playerSettings != null)
                    {
                        originalColor = networkPlayer.playerSettings.NametagColor;
                        _savedNametagColors.Remove(playerId);
                    }
                    else if (!_savedNametagColors.TryGetValue(playerId, out originalColor))
                    {
                        // No settings and no saved color means this code never recolored that
                        // nametag, so it is left alone.
                        continue;
                    }
                    else
                    {
                        // The entry is dropped after restoring, so a later team join saves a fresh
                        // color.
                        _savedNametagColors.Remove(playerId);
                    }

                    if (previousColor != originalColor)
                        NameTagColorProperty.SetValue(nametagMono, originalColor, null);
                }
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Could not update a Fusion nametag color: " + exception.Message);
            }
        }
    }
}
