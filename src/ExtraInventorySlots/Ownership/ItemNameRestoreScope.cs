namespace ExtraInventorySlots.Ownership;

/// <summary>
/// Track whether the game is restoring an item by name.
/// </summary>
internal static class ItemNameRestoreScope
{
    /// <summary>
    /// A counter rather than a flag, so InProgress stays true until the outermost restore exits.
    /// Exit never drops below zero.
    /// </summary>
    private static int _depth;

    internal static bool InProgress => _depth > 0;

    internal static void Enter()
    {
        _depth++;
    }

    internal static void Exit()
    {
        if (_depth > 0)
        {
            _depth--;
        }
    }
}
