// Stand-in for the game's PhysGrabObjectImpactDetector: watches a grabbable object's hits (breaking valuables, cart state).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    /// <summary>True while the object lies in a cart (kept up to date by the cart).</summary>
    public bool inCart;
    public PhysGrabCart currentCart;
    public bool isEnemy;
    /// <summary>When true, impacts never break the object.</summary>
    public bool destroyDisable;
    /// <summary>When false, the object's impacts hurt nothing and lose no value.</summary>
    public bool canHurtLogic = true;
    /// <summary>Impact speed (m/s) from which a valuable loses value.</summary>
    public float impactThreshold = 3f;
    /// <summary>Fraction of the current value lost per m/s above the threshold.</summary>
    public float valueLossPerSpeed = 0.05f;

    void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (physGrabObject) { physGrabObject.impactDetector = this; isEnemy = isEnemy || physGrabObject.isEnemy; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (currentCart && (!currentCart.isActiveAndEnabled || !currentCart.itemsInCart.Contains(physGrabObject)))
        {
            currentCart = null;
            inCart = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionStay(Collision collision)
    {
        if (collision == null) return;
        if (!canHurtLogic || !physGrabObject || physGrabObject.dead) return;
        float speed = collision.relativeVelocity.magnitude;
        if (speed <= impactThreshold) return;
        var valuable = GetComponent<ValuableObject>();
        if (!valuable || !valuable.dollarValueSet || physGrabObject.overrideIndestructibleTimer > 0f) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float loss = valuable.dollarValueCurrent * Mathf.Clamp01((speed - impactThreshold) * valueLossPerSpeed);
        valuable.DollarValueBreak(loss);
        if (valuable.dollarValueCurrent <= 0f && !destroyDisable) physGrabObject.DestroyPhysGrabObject();
    }
}
