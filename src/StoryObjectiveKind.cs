/*
 * Six story objective kinds; the default value is Hold.
 */
using UnityEngine;

namespace ArchBattle
{
    public enum StoryObjectiveKind
    {
        Hold,
        Priority,
        Rescue,
        Retreat,
        Landing,
        Arc
    }
}
