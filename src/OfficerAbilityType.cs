/*
 * Names sixteen officer abilities plus None. None is the first member and therefore the default
 * value, so an unset field holds no ability.
 */
namespace ArchBattle
{
    public enum OfficerAbilityType
    {
        None,
        DeployElaraInfantry,
        MarcusAirStrike,
        ActivateTaliaHide,
        TaliaDroneAttack,
        TaliaRetreat,
        CreateLyraGate,
        RemoveLyraGate,
        CassianCaptureGate,
        CassianDestroyGate,
        CassianConvertUnit,
        KaelBlitzkrieg,
        JarekBreachingOrder,
        VarekArtillery,
        NyxFreeze,
        NyxGhosts,
        MaraTakeover
    }
}
