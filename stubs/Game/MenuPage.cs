// Stand-in for the game: MenuPage, one page of the game's menus; an open page shows the menu cursor.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuPage : MonoBehaviour
{
    public bool pageActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        pageActive = true;
    }

    void Update()
    {
        if (pageActive && MenuCursor.instance) MenuCursor.instance.Show();
    }
}
