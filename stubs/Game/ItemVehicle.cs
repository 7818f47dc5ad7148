// Stand-in for the game: ItemVehicle, a drivable item, and the lookup of the vehicle a player is driving.
using System.Collections.Generic;
using UnityEngine;

public partial class ItemVehicle : MonoBehaviour
{
    static readonly List<ItemVehicle> vehicles = new List<ItemVehicle>();

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static ItemVehicle() => UnityEngine.EngineHost.Resetting += () => vehicles.Clear();

    /// <summary>The player driving it, or null.</summary>
    public PlayerAvatar driver;

    void OnEnable()
    {
        if (!vehicles.Contains(this)) vehicles.Add(this);
    }

    void OnDisable() => vehicles.Remove(this);

    void OnDestroy() => vehicles.Remove(this);

    /// <summary>The live vehicle the player drives, or null.</summary>
    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player)
    {
        vehicles.RemoveAll(vehicle => !vehicle);
        if (!player) return null;
        foreach (ItemVehicle vehicle in vehicles)
            if (vehicle.isActiveAndEnabled && vehicle.driver == player) return vehicle;
        return null;
    }
}
