// Stand-in for the game's EnemyValuable: the orb a dead enemy leaves, briefly unbreakable, registered with the enemy director.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnemyValuable : MonoBehaviour
{
    public PhysGrabObjectImpactDetector impactDetector;
    /// <summary>Seconds the orb still cannot break.</summary>
    public float indestructibleTimer = 5f;

    void Awake()
    {
        if (!impactDetector) impactDetector = GetComponentInParent<PhysGrabObjectImpactDetector>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!impactDetector) impactDetector = GetComponentInParent<PhysGrabObjectImpactDetector>();
        if (EnemyDirector.instance && SemiFunc.IsMasterClientOrSingleplayer())
            EnemyDirector.instance.AddEnemyValuable(this);
    }

    void Update()
    {
        if (indestructibleTimer > 0f)
        {
            indestructibleTimer = Mathf.Max(0f, indestructibleTimer - Time.deltaTime);
            if (impactDetector) impactDetector.destroyDisable = indestructibleTimer > 0f;
        }
    }
}
