// Stand-in for the game: ItemVolume, a place in the truck (or a shop shelf) where one item can be put.
using UnityEngine;

public partial class ItemVolume : MonoBehaviour
{
}
