// The host's part: loads Fusion Teams as MelonLoader would, makes BoneMenu's root page and runs BONELAB's frames,
// then plays the lobby from standard input, one event a line (see README.md).
using System;
using System.Globalization;
using System.Reflection;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

// Create takes the mod class and logger name from the assembly's MelonInfo; initialising is left
// to the host, as the loader does.
MelonMod mod = MelonMod.Create(Assembly.Load("FusionTeams"));
mod.OnInitializeMelon();
Page.Root = new("BoneMenu");
// RunFrames(0) still runs one frame because its loop tests the time afterwards, giving the mod a
// frame after the root page exists.
mod.RunFrames(0);
Page teams = Page.Root.Pages.Find(page => page.Name == "Fusion Teams");

for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    // Empty entries are dropped, so extra spaces pass; list patterns match both word count and
    // first word, anything else shows the help line.
    switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        case ["press", string number]:
            teams.Elements[int.Parse(number)].Press();
            break;
        case ["wait", string seconds]:
            // Invariant culture makes "0.5" parse the same in every locale; "wait 1" runs four
            // 0.25 s frames.
            mod.RunFrames(float.Parse(seconds, CultureInfo.InvariantCulture));
            break;
        case ["join"]:
            LocalPlayer.Metadata.IsValid = true;
            break;
        case ["player", string id, string team]:
            // Join reuses a player already in the lobby, so repeating "player" with the same ID
            // only changes its team.
            NetworkPlayer.Join(byte.Parse(id)).PlayerID.Metadata.Metadata.TrySetMetadata("FusionTeams.Team", team);
            break;
        case ["attack", string id]:
            Console.WriteLine("CanAttack: " + NetworkCombatManager.CanAttack(NetworkPlayer.Players.Find(p => p.PlayerID.SmallID == byte.Parse(id))));
            break;
        case ["hit", string id]:
            // HitsTaken rises only if the message reaches the handler, so the printed count shows
            // whether a hit was dropped.
            new PlayerRepDamageMessage().OnHandleMessage(new() { Sender = byte.Parse(id) });
            Console.WriteLine("Hits taken: " + LocalPlayer.HitsTaken);
            break;
        case ["show"]:
            foreach (FunctionElement button in teams.Elements)
                Console.WriteLine("Button: " + button.ElementName);
            foreach (NetworkPlayer player in NetworkPlayer.Players)
                Console.WriteLine("Player " + player.PlayerID.SmallID + " nametag: " + player.Nametag.Color);
            break;
        default:
            Console.WriteLine("Events: press N | wait S | join | player ID Red|Blue|None | attack ID | hit ID | show");
            break;
    }
}
