/*
 * Shared base for scene views with a single Refresh method; the menu, board and arena views
 * implement it with empty bodies.
 */
namespace ArchBattle
{
	using UnityEngine;

	public abstract class ArchBattleView : MonoBehaviour
	{
		public abstract void Refresh();
	}

	public sealed class MenuView : ArchBattleView
	{
		public override void Refresh()
		{
		}
	}

	public sealed class BoardView : ArchBattleView
	{
		public override void Refresh()
		{
		}
	}

	public sealed class ArenaView : ArchBattleView
	{
		public override void Refresh()
		{
		}
	}

}
