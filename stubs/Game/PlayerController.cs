// Stand-in for the game's PlayerController: the local player's movement (walk, crouch, sprint, stamina).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    /// <summary>The local player's controller.</summary>
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;

    public float MoveSpeed = 2f;
    public float CrouchSpeed = 1f;
    public float SprintSpeed = 4f;
    /// <summary>Stamina spent per second of sprinting.</summary>
    public float EnergySprintDrain = 1f;
    /// <summary>Extra drain per second from sprint speed upgrades.</summary>
    public float SprintSpeedUpgrades;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    /// <summary>Stamina regained per second while not sprinting.</summary>
    public float EnergyRecharge = 5f;
    /// <summary>Debug switch: sprinting costs nothing.</summary>
    public bool DebugEnergy;
    /// <summary>The movement input of this frame (host sets it; x is right, z is forward).</summary>
    public Vector3 InputDirection;
    /// <summary>Seconds during which the player's input is ignored.</summary>
    public float InputDisableTimer;
    public bool Crouching;
    public bool Crawling;
    /// <summary>The speed used in the last physics step.</summary>
    public float CurrentSpeed;

    void Awake()
    {
        if (!instance) instance = this;
        if (!rb) rb = GetComponent<Rigidbody>();
    }

    void Start()
    {
        if (!playerAvatarScript) playerAvatarScript = PlayerAvatar.instance;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Ignores the player's input for the given time (the longest request wins).</summary>
    public void InputDisable(float time)
    {
        InputDisableTimer = Mathf.Max(InputDisableTimer, time);
    }

    /// <summary>Drops the player to the floor: crawling.</summary>
    public void SetCrawl()
    {
        Crouching = true;
        Crawling = true;
    }

    void Update()
    {
        if (InputDisableTimer > 0f) InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        bool canMove = InputDisableTimer <= 0f && (!playerAvatarScript || (!playerAvatarScript.deadSet && !playerAvatarScript.isTumbling));
        Vector3 input = canMove ? InputDirection : Vector3.zero;
        bool moving = input.sqrMagnitude > 0f;
        bool sprintHeld = canMove && SemiFunc.InputHold(InputKey.Sprint);
        float speed;
        if (Crouching || Crawling)
        {
            speed = CrouchSpeed;
        }
        else if (moving && sprintHeld && EnergyCurrent > 0f)
        {
            speed = SprintSpeed;
            if (!DebugEnergy)
                EnergyCurrent = Mathf.Max(0f, EnergyCurrent - (EnergySprintDrain + SprintSpeedUpgrades) * Time.fixedDeltaTime);
        }
        else
        {
            speed = MoveSpeed;
        }
        // Stamina comes back only while the player is not trying to sprint.
        if (!(moving && sprintHeld)) EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + EnergyRecharge * Time.fixedDeltaTime);
        CurrentSpeed = moving ? speed : 0f;
        if (moving)
        {
            Vector3 step = transform.rotation * Vector3.ClampMagnitude(input, 1f) * speed * Time.fixedDeltaTime;
            if (rb) rb.MovePosition(rb.position + step);
            else transform.position += step;
            if (playerAvatarScript && !playerAvatarScript.deadSet) playerAvatarScript.transform.position = transform.position;
        }
        if (playerAvatarScript && playerAvatarScript.isLocal) playerAvatarScript.InputDirectionRaw = input;
    }
}
