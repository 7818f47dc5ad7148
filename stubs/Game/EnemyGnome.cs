// Stand-in for the game's EnemyGnome: one gnome enemy, which needs the gnome director to act.
using UnityEngine;

public partial class EnemyGnome : MonoBehaviour
{
    /// <summary>The director this gnome was set up with.</summary>
    public EnemyGnomeDirector director;
}
