// Stand-in for the game's HurtCollider: a damaging zone that knocks physics objects it hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HurtCollider : MonoBehaviour
{
    /// <summary>Impulse given to a hit object, away from the collider.</summary>
    public float physHitForce = 5f;

    /// <summary>
    /// Hits a physics object: it is pushed away, and knocked out of the hands holding it unless that is
    /// disabled for the moment (PhysGrabObject.OverrideKnockOutOfGrabDisable).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysObjectHurt(PhysGrabObject physGrabObject)
    {
        if (!physGrabObject || physGrabObject.dead) return;
        if (physGrabObject.overrideKnockOutOfGrabDisableTimer <= 0f)
        {
            int view = physGrabObject.photonView ? physGrabObject.photonView.ViewID : -1;
            foreach (PhysGrabber grabber in physGrabObject.playerGrabbing.ToArray())
                if (grabber) grabber.ReleaseObject(view, 0.1f);
        }
        Vector3 away = physGrabObject.transform.position - transform.position;
        if (away.sqrMagnitude < 0.0001f) away = Vector3.up;
        if (physGrabObject.rb) physGrabObject.rb.AddForce(away.normalized * physHitForce, ForceMode.Impulse);
    }
}
