// Stand-in for the game's PhysGrabObjectGrabArea: a grab spot on an object (a clown's nose) that knows who grabbed it last.
using System.Collections.Generic;
using UnityEngine;

public partial class PhysGrabObjectGrabArea : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    /// <summary>The avatars that grabbed the object, oldest first.</summary>
    public List<PlayerAvatar> grabbers = new List<PlayerAvatar>();

    void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponentInParent<PhysGrabObject>();
    }

    void Update()
    {
        if (!physGrabObject) return;
        foreach (var grabber in physGrabObject.playerGrabbing)
            if (grabber && grabber.playerAvatar && !grabbers.Contains(grabber.playerAvatar)) grabbers.Add(grabber.playerAvatar);
        grabbers.RemoveAll(avatar => !avatar || !physGrabObject.playerGrabbing.Exists(g => g && g.playerAvatar == avatar));
    }

    /// <summary>The player who most recently took hold of the object, or null.</summary>
    public PlayerAvatar GetLatestGrabber()
    {
        if (physGrabObject)
            for (int i = physGrabObject.playerGrabbing.Count - 1; i >= 0; i--)
            {
                var grabber = physGrabObject.playerGrabbing[i];
                if (grabber && grabber.playerAvatar) return grabber.playerAvatar;
            }
        for (int i = grabbers.Count - 1; i >= 0; i--) if (grabbers[i]) return grabbers[i];
        return null;
    }
}
