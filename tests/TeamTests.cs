/*
 * Drives the Fusion Teams mod through the stub host with xUnit and checks its menu, team choice,
 * change lock, nametag colours, combat check and damage filter. A static constructor initialises
 * one mod so its Harmony patches are applied once for the class, while each test builds a fresh
 * uninitialised mod and resets the static lobby. Tests run frames with Wait before reading
 * Buttons, press buttons, then inspect local metadata, nametags, CanAttack results, the hit count
 * and the captured console output.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using HarmonyLib;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace FusionTeams.Tests;

// The host's state is static: the tests of this one class run one at a time, each with a new mod and lobby.
public sealed class TeamTests
{
    /// <summary>
    /// The metadata key holding each player's team; the values used here are "Red", "Blue" and
    /// "None".
    /// </summary>
    private const string Key = "FusionTeams.Team";

    private readonly MelonMod _mod;
    private readonly StringWriter _output = new();

    // MelonLoader initialises the mod once, which applies the patches once.
    static TeamTests() => MelonMod.Create(Assembly.Load("FusionTeams")).OnInitializeMelon();

    public TeamTests()
    {
        // All Console writes, including logger lines and popups, land in this test's own writer,
        // so Output holds only this test's lines.
        Console.SetOut(_output);
        // Not initialised again, so the patches from the static constructor stay as they are and
        // this mod only supplies frames.
        _mod = MelonMod.Create(Assembly.Load("FusionTeams"));
        Page.Root = new("BoneMenu");
        // These statics persist between tests; resetting them gives an unjoined local player, zero
        // hits and an empty lobby.
        LocalPlayer.Metadata = new();
        LocalPlayer.HitsTaken = 0;
        NetworkPlayer.Players.Clear();
        PlayerIDManager.PlayerIDs.Clear();
    }

    private string Output => _output.ToString();

    private string Labels => string.Join(" | ", Buttons.Select(button => button.ElementName));

    /// <summary>
    /// Single throws if the page is missing or was added twice, so a frame must have run after the
    /// root page exists.
    /// </summary>
    private FunctionElement[] Buttons => Page.Root.Pages.Single(page => page.Name == "Fusion Teams").Elements.ToArray();

    private void Wait(float seconds) => _mod.RunFrames(seconds);

    /// <summary>
    /// Null means no team was ever written, which differs from "None", the value written by
    /// leaving.
    /// </summary>
    private static string LocalTeam() => LocalPlayer.Metadata.Metadata.TryGetMetadata(Key, out string team) ? team : null;

    private static NetworkPlayer Player(byte id, string team)
    {
        NetworkPlayer player = NetworkPlayer.Join(id);
        player.PlayerID.Metadata.Metadata.TrySetMetadata(Key, team);
        return player;
    }

    private static void Hit(byte? sender) => new PlayerRepDamageMessage().OnHandleMessage(new() { Sender = sender });

    [Fact]
    public void LoadCreatesTheNamedModAndAppliesBothPatches()
    {
        Assert.IsType<TeamMod>(_mod);
        Assert.Contains("FusionTeams", Harmony.GetPatchInfo(typeof(NetworkCombatManager).GetMethod("CanAttack")).Owners);
        Assert.Contains("FusionTeams", Harmony.GetPatchInfo(typeof(PlayerRepDamageMessage).GetMethod("OnHandleMessage")).Owners);
    }

    [Fact]
    public void MenuIsAddedOnceOnTheFrameAfterTheRootPageExists()
    {
        // The first frame runs with no root page and must add nothing, and a later extra frame
        // must not add the page a second time.
        Page.Root = null;
        Wait(0);
        Page.Root = new("BoneMenu");
        Wait(0);
        Wait(0);

        Assert.Equal("Join Red | Join Blue | No Team — free-for-all", Labels);
        Assert.Single(Page.Root.Pages);
        Assert.Contains("[Fusion Teams] Team choices added to BoneMenu.", Output);
    }

    [Fact]
    public void JoinWritesTheTeamAndTheSameTeamAgainOnlyShowsAPopup()
    {
        LocalPlayer.Metadata.IsValid = true;
        Wait(0);
        Buttons[0].Press();
        Assert.Equal("Red", LocalTeam());
        Assert.Contains("Joined team Red.", Output);
        Assert.Equal("Leave Red Team", Buttons[2].ElementName);

        // Forty seconds outlasts the change lock, so the second press reaches the same-team check
        // rather than the lock warning.
        Wait(40);
        Buttons[0].Press();
        Assert.Contains("You are already on Red team.", Output);
    }

    [Fact]
    public void ChoiceStaysPendingUntilTheLocalMetadataIsValid()
    {
        Wait(0);
        Buttons[1].Press();
        // With the local metadata still invalid, a full second of frames leaves the choice
        // unwritten.
        Wait(1);
        Assert.Null(LocalTeam());

        LocalPlayer.Metadata.IsValid = true;
        // One 0.25 s frame is enough for the pending Blue to be written once the metadata is
        // valid.
        Wait(0.25f);
        Assert.Equal("Blue", LocalTeam());
        Assert.Contains("Joined team Blue.", Output);
    }

    [Fact]
    public void LeaveWritesNoneAndWhenUnassignedOnlyShowsAPopup()
    {
        LocalPlayer.Metadata.IsValid = true;
        Wait(0);
        // Leaving with no team only shows a popup and writes no key, so LocalTeam stays null
        // rather than "None".
        Buttons[2].Press();
        Assert.Contains("You are already unassigned.", Output);
        Assert.Null(LocalTeam());

        Buttons[0].Press();
        Wait(40);
        Buttons[2].Press();
        Assert.Equal("None", LocalTeam());
        Assert.Contains("Left the team.", Output);
        Assert.Equal("No Team — free-for-all", Buttons[2].ElementName);
    }

    [Fact]
    public void ChangeLockCountsDownOnEveryButtonAndReleasesAfter40Seconds()
    {
        LocalPlayer.Metadata.IsValid = true;
        Wait(0);
        Buttons[0].Press();
        Wait(10);
        // Red was pressed 10 s ago, so every label shows 40 - 10 = 30 s left.
        Assert.Equal("Join Red (locked 30s) | Join Blue (locked 30s) | Change Team (locked 30s)", Labels);

        Buttons[1].Press();
        Buttons[2].Press();
        // Each of the two locked presses gives one WARNING popup and leaves the team as Red.
        Assert.Equal(2, Regex.Matches(Output, "WARNING.*You can change teams in 30 seconds\\.").Count);
        Assert.Equal("Red", LocalTeam());

        Wait(29.75f);
        // After 39.75 s, 0.25 s remain and the label shows 1s, so part-seconds round up.
        Assert.Contains("(locked 1s)", Labels);
        Wait(0.25f);
        // At exactly 40 s the lock is gone from all three labels.
        Assert.Equal("Join Red | Join Blue | Leave Red Team", Labels);
        Buttons[1].Press();
        Assert.Equal("Blue", LocalTeam());
    }

    [Fact]
    public void NametagsTakeTheTeamColourAndGetTheOwnColourBack()
    {
        NetworkPlayer withSettings = Player(1, "Red");
        withSettings.playerSettings = new() { NametagColor = Color.cyan };
        NetworkPlayer withoutSettings = Player(2, "Red");
        withoutSettings.Nametag.Color = Color.blue;
        Wait(0);
        // Both players take the same red tint, whether or not they have playerSettings.
        Assert.Equal(new(1.0f, 0.22f, 0.22f, 1.0f), withSettings.Nametag.Color);
        Assert.Equal(withSettings.Nametag.Color, withoutSettings.Nametag.Color);

        // Join returns the existing players, so these calls only rewrite their team to "None".
        Player(1, "None");
        Player(2, "None");
        Wait(0.25f);
        // A player with settings gets NametagColor back; one without gets the colour it had before
        // the tint.
        Assert.Equal(Color.cyan, withSettings.Nametag.Color);
        Assert.Equal(Color.blue, withoutSettings.Nametag.Color);
    }

    [Fact]
    public void CanAttackIsFalseOnlyForATeammate()
    {
        LocalPlayer.Metadata.IsValid = true;
        LocalPlayer.Metadata.Metadata.TrySetMetadata(Key, "Red");

        Assert.False(NetworkCombatManager.CanAttack(Player(1, "Red")));
        Assert.True(NetworkCombatManager.CanAttack(Player(2, "Blue")));
    }

    [Fact]
    public void CanAttackWhenEitherSideHasNoTeam()
    {
        // The local player is not yet valid and has no team, so the attack is allowed.
        Assert.True(NetworkCombatManager.CanAttack(Player(1, "Red")));

        LocalPlayer.Metadata.IsValid = true;
        LocalPlayer.Metadata.Metadata.TrySetMetadata(Key, "Red");
        Assert.True(NetworkCombatManager.CanAttack(Player(2, "None")));

        LocalPlayer.Metadata.Metadata.TrySetMetadata(Key, "None");
        Assert.True(NetworkCombatManager.CanAttack(Player(2, "None")));
    }

    [Fact]
    public void DamageFromATeammateIsDroppedAndLoggedOnce()
    {
        LocalPlayer.Metadata.IsValid = true;
        LocalPlayer.Metadata.Metadata.TrySetMetadata(Key, "Blue");
        Player(1, "Blue");
        Player(2, "Red");

        Hit(1);
        // The repeated teammate hit is dropped too but logs no second line; only the Red sender's
        // hit is counted.
        Hit(1);
        Hit(2);
        Assert.Equal(1, LocalPlayer.HitsTaken);
        Assert.Single(Regex.Matches(Output, "Blocked a same-team Fusion damage message\\."));
    }

    [Fact]
    public void DamageWithNoOrAnUnknownSenderIsHandled()
    {
        LocalPlayer.Metadata.IsValid = true;
        LocalPlayer.Metadata.Metadata.TrySetMetadata(Key, "Blue");

        // A null sender and an ID with no player both let the damage through.
        Hit(null);
        Hit(9);
        Assert.Equal(2, LocalPlayer.HitsTaken);
    }
}
