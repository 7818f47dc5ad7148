// Stand-in for the game's PhysGrabCart: a pushable cart that carries the objects lying in its basket.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabCart : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    /// <summary>The cart's velocity in the last physics step.</summary>
    public Vector3 actualVelocity;
    /// <summary>The objects lying in the basket.</summary>
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    /// <summary>The basket: a box of this size centred at basketCenter, in the cart's local space.</summary>
    public Vector3 basketCenter = new Vector3(0f, 0.5f, 0f);
    public Vector3 basketSize = new Vector3(1f, 1f, 1.5f);
    /// <summary>Mass while one player steers the cart, and while several do.</summary>
    public float steerMassOne = 4f;
    public float steerMassMany = 8f;

    void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (physGrabObject) physGrabObject.isCart = true;
    }

    void FixedUpdate()
    {
        if (rb) actualVelocity = rb.velocity;
        UpdateItemsInCart();
        int steering = physGrabObject ? physGrabObject.playerGrabbing.Count : 0;
        if (steering > 0) CartMassOverride(steering == 1 ? steerMassOne : steerMassMany);
        else if (rb && physGrabObject && physGrabObject.massOriginal > 0f) rb.mass = physGrabObject.massOriginal;
    }

    /// <summary>The cart's mass while it is steered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CartMassOverride(float mass)
    {
        if (rb) rb.mass = mass;
    }

    /// <summary>True when the world point lies inside the basket.</summary>
    public bool InBasket(Vector3 point)
    {
        Vector3 local = transform.InverseTransformPoint(point) - basketCenter;
        Vector3 half = basketSize * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
    }

    void UpdateItemsInCart()
    {
        var before = new List<PhysGrabObject>(itemsInCart);
        itemsInCart.Clear();
        var all = RoundDirector.instance ? RoundDirector.instance.physGrabObjects : new List<PhysGrabObject>(FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None));
        foreach (var item in all)
        {
            if (!item || item.dead || item == physGrabObject || item.isCart) continue;
            if (InBasket(item.centerPoint)) itemsInCart.Add(item);
        }
        foreach (var item in before)
            if (item && !itemsInCart.Contains(item) && item.impactDetector && item.impactDetector.currentCart == this)
            {
                item.impactDetector.inCart = false;
                item.impactDetector.currentCart = null;
            }
        foreach (var item in itemsInCart)
            if (item.impactDetector)
            {
                item.impactDetector.inCart = true;
                item.impactDetector.currentCart = this;
            }
    }
}
