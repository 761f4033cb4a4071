using System;
using UnityEngine;

namespace ArchBattle
{
    // Members that later issues write for real; each issue deletes its lines, the last one this file.
    public sealed partial class ArchBattleGame
    {
    }
}
