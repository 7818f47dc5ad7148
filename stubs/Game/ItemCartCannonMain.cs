// Stand-in for the game: ItemCartCannonMain, the cart cannon, which fires whole battery bars as shots.
using UnityEngine;

public partial class ItemCartCannonMain : MonoBehaviour
{
}
