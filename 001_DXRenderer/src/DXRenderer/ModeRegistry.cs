/*
 * Keeps two shared string collections: a fixed array filled from StringTable lookups when the
 * class is first used, and a list that starts empty and any code can add to. Nothing here links
 * the two.
 */
using System.Collections.Generic;
using App.Text;

namespace DXRenderer;

/// <summary>
/// Static, so both fields are single process-wide instances seen by every caller.
/// </summary>
public static class ModeRegistry
{
    /// <summary>
    /// The collection expression makes an empty list; readonly fixes only the reference, so callers
    /// can still Add, Remove or Clear, and every change is visible to all users.
    /// </summary>
    public static readonly List<string> Custom = [];

    /// <summary>
    /// Built once, in the order listed, during static initialization: each StringTable call runs
    /// then, and an exception from any of them surfaces as a TypeInitializationException on first
    /// use of the class. It holds 79 entries, indexes 0 to 78, so inserting or reordering one
    /// changes the index of every later entry; readonly still lets elements be overwritten.
    /// </summary>
    public static readonly string[] All =
    [
        StringTable.ModeFileName00(), StringTable.StringResource92(), StringTable.StringResource74(), StringTable.StringResource75(),
        StringTable.StringResource76(), StringTable.StringResource77(), StringTable.StringResource78(), StringTable.StringResource79(),
        StringTable.StringResource80(), StringTable.StringResource81(), StringTable.StringResource82(), StringTable.StringResource83(),
        StringTable.StringResource84(), StringTable.StringResource85(), StringTable.StringResource86(), StringTable.StringResource87(),
        StringTable.StringResource88(), StringTable.StringResource89(), StringTable.ModeFileName18(), StringTable.ModeFileName19(),
        StringTable.ModeFileName20(), StringTable.StringResource73(), StringTable.ModeFileName22(), StringTable.StringResource90(),
        StringTable.StringResource91(), StringTable.StringResource72(), StringTable.ModeFileName26(), StringTable.ModeFileName27(),
        StringTable.StringResource251(), StringTable.ModeFileName29(), StringTable.StringResource255(), StringTable.ModeFileName31(),
        StringTable.ModeFileName32(), StringTable.ModeFileName33(), StringTable.StringResource265(), StringTable.ModeFileName35(),
        StringTable.ModeFileName36(), StringTable.StringResource237(), StringTable.ModeFileName38(), StringTable.ModeFileName39(),
        StringTable.ModeFileName40(), StringTable.ModeFileName41(), StringTable.ModeFileName42(), StringTable.ModeFileName43(),
        StringTable.ModeFileName44(), StringTable.ModeFileName45(), StringTable.ModeFileName46(), StringTable.ModeFileName47(),
        StringTable.ModeFileName48(), StringTable.ModeFileName49(), StringTable.ModeFileName50(), StringTable.ModeFileName51(),
        StringTable.ModeFileName52(), StringTable.ModeFileName53(), StringTable.ModeFileName54(), StringTable.ModeFileName55(),
        StringTable.StringResource234(), StringTable.ModeFileName57(), StringTable.ModeFileName58(), StringTable.ModeFileName59(),
        StringTable.ModeFileName60(), StringTable.ModeFileName61(), StringTable.ModeFileName62(), StringTable.ModeFileName63(),
        StringTable.ModeFileName64(), StringTable.ModeFileName65(), StringTable.ModeFileName66(), StringTable.ModeFileName67(),
        StringTable.ModeFileName68(), StringTable.ModeFileName69(), StringTable.ModeFileName70(), StringTable.ModeFileName71(),
        StringTable.ModeFileName72(), StringTable.ModeFileName73(), StringTable.ModeFileName74(), StringTable.ModeFileName75(),
        StringTable.ModeFileName76(), StringTable.ModeFileName77(), StringTable.ModeFileName78()
    ];
}
