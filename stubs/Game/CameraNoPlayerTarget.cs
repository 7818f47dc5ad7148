// Stand-in for the game's CameraNoPlayerTarget: the camera used in menus when there is no player to follow.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CameraNoPlayerTarget : MonoBehaviour
{
    public static CameraNoPlayerTarget instance;

    public Camera cam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        if (!cam) cam = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
