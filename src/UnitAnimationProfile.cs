/*
 * Five animation profiles; the member named Default is also the default value.
 */
namespace ArchBattle
{
    public enum UnitAnimationProfile
    {
        Default,
        Heavy,
        Light,
        Infantry,
        Artillery
    }
}
