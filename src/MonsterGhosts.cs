namespace RepoPvp;

/// <summary>
/// Session ticks it at the end of LateUpdate and restores it on a scene change and on disable.
/// It holds no state yet, so both calls leave the scene as it is.
/// </summary>
internal sealed class MonsterGhosts
{
    internal void Tick()
    {
    }

    internal void Restore()
    {
    }
}
