// Stand-in for the game: ItemState, the state numbers an equippable item sends over the network (see ItemEquippable.ItemState).
public enum ItemState
{
    Idle = 0,
    Held = 2,
}
