/*
 * Seven unit kinds; a default UnitType value is Mech, with value zero.
 */
namespace ArchBattle
{
    public enum UnitType { Mech, Tank, Scout, Artillery, HQ, Aircraft, Soldier }
}
