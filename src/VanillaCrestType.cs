namespace CrestComposition;

/// <summary>
/// The vanilla crests an attack slot or bind outcome can be borrowed from. Each name is also the
/// crest's source id.
/// </summary>
public enum VanillaCrestType
{
    Hunter,
    Warrior,
    Reaper,
    Wanderer,
    Witch,
    Toolmaster,
    Spell,
}

/// <summary>
/// The composed slots, in the order their animation clips are layered.
/// </summary>
public enum AttackSlot
{
    Neutral,
    Up,
    Down,
    Dash,
    Bind,
}
