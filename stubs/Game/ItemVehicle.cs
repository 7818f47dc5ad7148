// Stand-in for the game: ItemVehicle, a drivable item, and the lookup of the vehicle a player is driving.
using System.Linq;
using UnityEngine;

public partial class ItemVehicle : MonoBehaviour
{
    /// <summary>The player driving it, or null.</summary>
    public PlayerAvatar driver;

    /// <summary>The live vehicle the player drives, or null.</summary>
    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player) =>
        player ? FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None).FirstOrDefault(vehicle => vehicle.driver == player) : null;
}
