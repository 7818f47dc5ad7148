using System;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CalleNo
{
    /// <summary>
    /// Unknown and Missing are one loading state under two names: the default, until the avatar
    /// has spawned.
    /// </summary>
    internal enum MemberState { Unknown = 0, Missing = Unknown, Alive, Dead, Leaving }

    /// <summary>
    /// One player of the room as the host (or a guest's crew poll) sees it.
    /// </summary>
    internal sealed class Member
    {
        public Player Player;
        public string Name;
        // Unscaled times of joining and of the last state change.
        public float JoinedAt;
        public float StateAt;
        public MemberState State;
        public PlayerAvatar Avatar;
        // The level a late joiner stands in until the first move; null when not waiting.
        public LevelGenerator awaitingGameplay;
    }

    /// <summary>
    /// Progress of one late joiner. Each flag is set once its stage succeeded.
    /// </summary>
    internal sealed class Join
    {
        public Player Player;
        public LevelGenerator Level;
        // Past Deadline the join is only reported as slow; RetryAt postpones after a failure.
        public float Deadline;
        public float RetryAt;
        public bool Slow;
        public bool ConnectedAvatar;
        public bool ModulesReady;
        public bool PositionReady;
        public bool StartReleased;
        public bool LayoutSent;
        // Module connections already sent, so a retry resumes at the first unsent one.
        public int ModulesSent;
        public bool NavigationSent;
        public bool SpawnSent;
        public bool CompletionSent;
    }

    /// <summary>
    /// One catalog row of the Spawns page. Only the source that matches the row's group is set.
    /// </summary>
    internal sealed class SpawnChoice
    {
        public string Name = "";
        public string Path = "";
        public string Group = "";
        public string Size = "";
        public Item Item;
        public CosmeticWorldObjectSetup Cosmetic;
        public PrefabRef Valuable;
        public GameObject LocalPrefab;
        public PrefabRef Monster;
        // The enemy's own name, filled in when its preview loads.
        public string MonsterName;
        public EnemySetup EnemySetup;
    }

    /// <summary>
    /// A player upgrade: the shown name, the stats table it lives in and the name the game's
    /// upgrade command takes.
    /// </summary>
    internal sealed class Upgrade
    {
        public readonly string Name;
        public readonly string GameName;
        public readonly string Key;

        public Upgrade(string name, string gameName)
        {
            Name = name;
            GameName = gameName;
            // E.g. "Health" is read from the table "playerUpgradeHealth".
            Key = "playerUpgrade" + gameName;
        }
    }

    /// <summary>
    /// Moderator rights. The saved values are masked with 47, exactly these bits.
    /// </summary>
    [Flags]
    internal enum Rights { None = 0, Kick = 1, Ban = 2, Notes = 4, Run = 8, Admin = 32 }

    /// <summary>
    /// Idle and Hidden are one value, 0; it is sent with point 0.
    /// </summary>
    internal enum ConfirmState { Idle = 0, Hidden = Idle, Automatic, WaitingForQuota, Ready }

    internal enum GroupAction { Heal, Revive, BringHere, ToTruck }

    // The guest rail shows these names.
    internal enum GuestPage { Overview, Players, Notes, Run, Settings }

    /// <summary>
    /// A movable HUD panel: the saved position and the live one while it is dragged.
    /// </summary>
    internal sealed class HudPanel
    {
        public ConfigEntry<float> X;
        public ConfigEntry<float> Y;
        // Fractions of the free screen space, 0 to 1.
        public Vector2 Anchor;
        // Set by a drag and cleared once X and Y are written.
        public bool Moved;
    }

    internal sealed class HistoryEntry
    {
        public DateTime Time;
        public string Text;
        // Unscaled time until which the entry shows as an alert; 0 for none.
        public float AlertUntil;
    }

    internal sealed class DamagePopup
    {
        public EnemyHealth Enemy;
        public Transform VisibilityRoot;
        public int Damage;
        public float Until;
        public Vector3 Offset;
    }

    /// <summary>
    /// The confirmation clown the host placed beside an extraction point.
    /// </summary>
    internal sealed class ExtractionClown
    {
        public ExtractionPoint Point;
        public Room Room;
        public GameObject Object;
        public PhotonView View;
        public ClownTrap Trap;
        public PhysGrabObject Body;
        public Rigidbody Rigidbody;
        public PhysGrabObjectGrabArea Nose;
        // The pose the clown is held at.
        public Vector3 Anchor;
        public Quaternion AnchorRotation;
        // Unscaled time before which a nose press is ignored.
        public float NextPress;
    }

    /// <summary>
    /// The extraction button as the game left it (Previous) and as the menu set it (Our), so only
    /// values still ours are put back.
    /// </summary>
    internal sealed class ExtractionButtonState
    {
        public ExtractionPoint Point;
        public StaticGrabObject Grab;
        public Renderer Renderer;
        public Light Light;
        public Material PreviousMaterial;
        public Material OurMaterial;
        public bool PreviousGrabEnabled;
        public bool OurGrabEnabled;
        public bool PreviousLightEnabled;
        public bool OurLightEnabled;
        public Color PreviousColor;
        public Color OurColor;
        public string PreviousHover;
        public string OurHover;
    }

    /// <summary>
    /// Upgrade levels of the recipient before an upgrade item runs, one per entry of Upgrades.
    /// </summary>
    internal sealed class PendingUpgrade
    {
        public PlayerAvatar Owner;
        public int[] Before;
    }

    /// <summary>
    /// A gun's drain held back for one shot. The default means nothing was paused.
    /// </summary>
    internal struct ShotDrain
    {
        public bool Paused;
        public bool FullBar;
        public float Amount;
    }

    /// <summary>
    /// An enemy orb tracked for merging.
    /// </summary>
    internal sealed class Orb
    {
        public EnemyValuable Marker;
        public PhysGrabObject Body;
        public ValuableObject Value;
        // Null when no solid collider qualifies; such an orb never touches another.
        public Collider Shape;
        public int Merges;
        public float sparkUntil;
        public float nextSpark;

        public bool IsValid => Marker && Body && Value && !Body.dead;
    }
}
