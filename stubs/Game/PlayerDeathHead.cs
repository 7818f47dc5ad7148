// Stand-in for the game's PlayerDeathHead: the grabbable head a dead player leaves behind.
using UnityEngine;

public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    /// <summary>True while the head is out in the level (its player is dead).</summary>
    public bool triggered;
    /// <summary>True while the head lies inside an extraction point.</summary>
    public bool inExtractionPoint;

    void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!roomVolumeCheck) roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    /// <summary>The player died: the head appears at the given place.</summary>
    public void Trigger(Vector3 position)
    {
        triggered = true;
        if (physGrabObject) physGrabObject.Teleport(position, transform.rotation);
        else transform.position = position;
    }

    /// <summary>The player was revived: the head is no longer in play.</summary>
    public void HeadReset()
    {
        triggered = false;
        inExtractionPoint = false;
    }
}
