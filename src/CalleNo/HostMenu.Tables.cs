using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalleNo
{
    public sealed partial class HostMenu : BaseUnityPlugin
    {
        // Host rail, in the order of DrawWindow's switch.
        static readonly string[] Tabs = { "Overview", "Players", "Lobby", "Run", "Spawns", "Options", "Settings", "Saves", "History" };
        // Solo rail, in the order of DrawSoloPage's switch.
        static readonly string[] SoloTabs = { "Player", "Run", "Spawns", "Equipment", "Settings", "Saves" };
        static readonly GuestPage[] GuestPages = { GuestPage.Overview, GuestPage.Players, GuestPage.Notes, GuestPage.Run, GuestPage.Settings };

        // Spawns tabs. Index 1 has size tabs, 2 a value per object, 3 box counts and 4 a quantity.
        static readonly string[] SpawnGroups = { "Items", "Valuables", "Cash Objects", "Cosmetic Boxes", "Monsters", "Upgrade Packs" };
        // 0 shows every size; 1 to 7 follow the preset lists tiny to very tall. Surplus cash uses
        // 2 to 4.
        static readonly string[] SpawnSizes = { "All", "Tiny", "Small", "Medium", "Big", "Wide", "Tall", "Very Tall" };

        // Eight 45° sectors, clockwise from where the player faces.
        static readonly string[] StationDirections = { "ahead", "ahead right", "right", "behind right", "behind", "behind left", "left", "ahead left" };

        // The player upgrades of the stats tables, in the order of the HUD and editor.
        static readonly Upgrade[] Upgrades =
        {
            new("Health", "Health"), new("Stamina", "Stamina"), new("Extra Jump", "ExtraJump"),
            new("Launch", "Launch"), new("Map Player Count", "MapPlayerCount"), new("Speed", "Speed"),
            new("Strength", "Strength"), new("Range", "Range"), new("Throw", "Throw")
        };

        // Terminal palette.
        static readonly Color Amber = new(1f, .72f, .3f);
        static readonly Color Muted = new(.64f, .59f, .51f);
        static readonly Color Alert = new(.96f, .34f, .25f);
        static readonly Color Paper = new(.94f, .9f, .81f);
        static readonly Color Brass = new(.5f, .38f, .2f);
        static readonly Color AliveGreen = new(.45f, .86f, .42f);
        static readonly Color ValuableMarkerColor = new(1f, .86f, .2f);
        static readonly Color CartMarkerColor = new(.38f, .84f, .86f);

        // Clown spots beside the pedestal, in the pedestal's frame (x right, y forward), tried in
        // order: the pedestal, then rings of 0.45 m and 0.9 m.
        static readonly Vector2[] ClownFloorOffsets =
        {
            Vector2.zero,
            new(.45f, 0f), new(-.45f, 0f), new(0f, .45f), new(0f, -.45f),
            new(.45f, .45f), new(-.45f, .45f), new(.45f, -.45f), new(-.45f, -.45f),
            new(.9f, 0f), new(-.9f, 0f), new(0f, .9f), new(0f, -.9f)
        };

        // Read by reflection, so a game build without one of them only loses that lookup.
        static readonly FieldInfo GrabbedObjectField = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        static readonly FieldInfo OverrideGrabField = AccessTools.Field(typeof(PhysGrabber), "overrideGrabTarget");

        /// <summary>
        /// Adds a catalog entry unless its path is already listed.
        /// </summary>
        void AddSpawnChoice(string name, string path, string group, string size, Item item, PrefabRef valuable, GameObject localPrefab, HashSet<string> seen)
        {
            if (string.IsNullOrEmpty(path) || !seen.Add(path)) return;
            spawns.Add(new SpawnChoice
            {
                Name = string.IsNullOrWhiteSpace(name) ? path : name, Path = path, Group = group, Size = size ?? "",
                Item = item, Valuable = valuable, LocalPrefab = localPrefab
            });
        }

        /// <summary>
        /// A guest's request button, drawn only while the guest holds the right. The host checks
        /// the right again and answers with a "result".
        /// </summary>
        void RequestButton(string label, string verb, Rights right, bool confirm = false, string arg = "")
        {
            if ((myRights & right) == 0 || !Button(label)) return;
            // Selection and text are taken at the click, so later edits do not change the request.
            int actor = guestSelection;
            string text = arg ?? "";
            void Send() => status = TeamSend(room?.GetPlayer(masterActor), verb, actor, text)
                ? label + " requested. Waiting for the host." : "Host unavailable.";
            if (confirm) Confirm(label + "?", Send); else Send();
        }
    }
}
