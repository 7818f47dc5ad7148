// Stand-in for the game's CosmeticWorldObjectUIElement: one box icon of the cosmetic HUD list, tinted by rarity.
using UnityEngine;

public partial class CosmeticWorldObjectUIElement : MonoBehaviour
{
    public Color colorCommon = Color.white;
    public Color colorUncommon = Color.green;
    public Color colorRare = Color.blue;
    public Color colorUltraRare = Color.magenta;
}
