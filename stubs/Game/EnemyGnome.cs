// Stand-in for the game's EnemyGnome: one gnome enemy, which needs the gnome director to act.
using UnityEngine;

public partial class EnemyGnome : MonoBehaviour
{
}
