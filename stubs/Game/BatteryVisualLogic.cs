// Stand-in for the game's BatteryVisualLogic: the battery bar drawn on an inventory slot of the HUD.
using UnityEngine;

public partial class BatteryVisualLogic : MonoBehaviour
{
}
