// Stand-in for the game: MenuPage, one page of the game's menus.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuPage : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
    }
}
