// Stand-in for the game's CursorManager: keeps the mouse cursor locked in play and frees it while something asks for it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CursorManager : MonoBehaviour
{
    public static CursorManager instance;

    /// <summary>Seconds the cursor stays unlocked; renewed by Unlock.</summary>
    private float unlockTimer;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Keeps the cursor free and visible for at least <paramref name="_time"/> seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unlock(float _time)
    {
        unlockTimer = Mathf.Max(unlockTimer, _time);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    void Update()
    {
        if (unlockTimer <= 0f) return;
        unlockTimer -= Time.deltaTime;
        if (unlockTimer > 0f)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            // The unlock lapsed: back to the locked, hidden play cursor.
            unlockTimer = 0f;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}
