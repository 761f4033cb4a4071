/*
 * Nested types hold the per-match arena state for units (dash, AI timers, animation, officer
 * gates, drones and reserve shots), plus projectiles, obstacles, unit stats and the enums that
 * pick the active text field or option in the menus. The three async methods run administrative
 * and messaging calls against backend services. Each method is async void, so it catches its own
 * exceptions and reports results only through message fields or the log. The two admin methods set
 * a busy flag before their first await and clear it in finally, so a repeated call is ignored
 * while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        private sealed class ArenaDashState { public float Cooldown, Remaining; public Vector2 Direction, LastMovement; public void Reset() { Cooldown = Remaining = 0f; Direction = LastMovement = Vector2.zero; } }
        /// <summary>
        /// Reset zeroes the timers except PhaseTimer, which starts at 1.2 instead, while Phase goes
        /// back to 0.
        /// </summary>
        private sealed class ArenaAiState { public float DecisionTimer, PhaseTimer; public int Phase; public Vector2 Direction; public void Reset() { DecisionTimer = 0f; PhaseTimer = 1.2f; Phase = 0; Direction = Vector2.zero; } }
        [Serializable] private sealed class BuildMenuSettings { public bool HideAdminMenu; public bool HideBotAdministrationMenu; }
        /// <summary>
        /// The constructor's parameter order (speed, shots, cooldown, projectileSpeed,
        /// projectileSize, damage) differs from the field order, so callers must pass the shot
        /// count second.
        /// </summary>
        private sealed class ArenaUnitConfig { public float Speed, Cooldown, ProjectileSpeed, ProjectileSize, Damage; public int Shots; public ArenaUnitConfig(float speed,int shots,float cooldown,float projectileSpeed,float projectileSize,float damage) { Speed=speed; Shots=shots; Cooldown=cooldown; ProjectileSpeed=projectileSpeed; ProjectileSize=projectileSize; Damage=damage; } }
        private enum AdminCharacterTextField { None, Name, Gender, Specialty, Story, ImagePath }
        private enum AnnouncementAdministrationField { None, Title, Message, Start, End }
        private enum AiDifficulty { Low, Medium, Hard }
        private enum AllianceFilter { All, Helion, Dominion, Create }
        private enum BoardButtonIcon { Swords, Castle, Speaker }
        private enum BoardStatIcon { Heart, Sword, Shield, Boot }
        private enum BotAdministrationField { None, BotCount, MatchesPerInterval, MinSkill, MaxSkill, SkillDistribution, HelionWeight, DominionWeight, RatingCeiling, Search, Rename }
        private enum BugReportField { None, PlayerName, Email, Subject, Description, Steps, Expected, Actual }
        private enum ChatField { None, Recipient, Message }
        private enum ChatTab { World, Alliance, Private, Blocked }
        private enum CommanderSetupField { None, Name, BirthMonth, BirthYear }
        private enum ConfirmationAction { None, NewGame, MainMenu, ExitCreator }
        /// <summary>
        /// Being a struct, changes made through PlayFire, PlayHit or Reset on a copy are lost
        /// unless the copy is stored back. Reset puts the start times at -1000 so they read as long
        /// past, sets WalkSampleFrame to -1, and selects one cell of an 8-by-7 UV grid at y = 6/7.
        /// PlayFire keeps only the sign of the direction: -3.2 gives -1, and 0 gives 1.
        /// </summary>
        private struct ArenaUnitVisualState { public float FireStartedAt,HitStartedAt,FireDirection;public Vector2 LastWalkPosition; public float WalkDistance,WalkLastMovedAt; public int WalkSampleFrame; public Rect MechFrameUv; public UnitAnimationVariation Variation; public void Reset(int unitId,Vector2 position) { FireStartedAt=HitStartedAt=-1000;FireDirection=1;LastWalkPosition=position;WalkDistance=0;WalkLastMovedAt=-1000;WalkSampleFrame=-1;MechFrameUv=new Rect(0,6f/7f,1f/8f,1f/7f);Variation=UnitSpriteAnimator.VariationFor(unitId); } public void PlayFire(float time,float direction) { FireStartedAt=time;FireDirection=Mathf.Approximately(direction,0)?1:Mathf.Sign(direction); } public void PlayHit(float time) { HitStartedAt=time; } }
        /// <summary>
        /// A single class serves every projectile; the boolean flags mark special shot kinds, and
        /// which ones are set is decided by the code that creates the bullet.
        /// </summary>
        private sealed class Bullet { public Vector2 Position; public float Direction,Speed,VerticalSpeed,Size,DamageScale,LaunchAt; public bool CriticalZoneBoost,FromAttacker,LyraSurpriseShot,CassianLargeArcNet,TaliaDroneShot,JarekShot,JarekBreacherShot,MarcusShot,MarcusReserveShot,DariusShot,DariusInterceptorShot,NyxShot,NyxSignalShot,NyxPhantom,MaraShot,MaraTakeoverShot,MaraHijacked,KaelShot,KaelRamShot; public UnitType Type; public string OfficerId; public Player Owner; public Obstacle PiercedObstacle; }
        /// <summary>
        /// Reset schedules the next gate at the given time and clears every other timer, both
        /// positions and all flags.
        /// </summary>
        private sealed class ArenaLyraGateState { public Vector2 GatePosition,ExitPosition; public float NextGateAt,GateExpiresAt,EmergeAt,ExitRiftUntil; public bool GateActive,TeleportPending,SurpriseShotReady; public void Reset(float nextGateAt){GatePosition=ExitPosition=Vector2.zero;NextGateAt=nextGateAt;GateExpiresAt=EmergeAt=ExitRiftUntil=0;GateActive=TeleportPending=SurpriseShotReady=false;}}
        /// <summary>
        /// Reset clears all flags except FireUpperNext, which it sets to true.
        /// </summary>
        private sealed class ArenaTaliaDroneState { public float DeployAt,DeployedAt,NextShotAt;public bool Deployed,UpperAlive,LowerAlive,FireUpperNext; public void Reset(float deployAt){DeployAt=deployAt;DeployedAt=NextShotAt=0;Deployed=UpperAlive=LowerAlive=false;FireUpperNext=true;}}
        private sealed class ArenaMarcusReserveState { public float SupplyAt;public int Shots;public bool Supplied;public void Reset(float supplyAt){SupplyAt=supplyAt;Shots=0;Supplied=false;} }
        private sealed class ImpactEffect { public Vector2 Position; public UnitType Type; public Color EnergyColor; public float StartedAt,Duration; public int Seed; }
        private sealed class Obstacle
        {
            /// <summary>
            /// MaxHp is fixed at the starting hp by the constructor, while Hp and Rect stay
            /// writable.
            /// </summary>
            public readonly ObstacleType Type; public Rect Rect; public float Hp; public readonly float MaxHp;
            public Obstacle(ObstacleType type, Rect rect, float hp) { Type = type; Rect = rect; Hp = MaxHp = hp; }
        }
        private sealed class TerrainTileOption { public string ResourceName, Label; public TerrainType Terrain; public TerrainDropdownGroup Group; public Texture2D Texture; }
        /// <summary>
        /// Finalizes the ranking for adminRankingMonth through a Cloud Code module endpoint and
        /// writes the outcome or error into adminMonthlyMessage.
        /// </summary>
        private async void FinalizeMonthlyRankingForAdministration() {
            if (adminMonthlyBusy) { return; }
            // The month is copied before the first await, so a change to adminRankingMonth during
            // the call does not alter the month that the result message names.
            DateTime monthToFinalize = adminRankingMonth;
            adminMonthlyBusy = true;
            adminMonthlyMessage = Localization.T("Monatsabschluss läuft …", "Finalizing month …");
            // The winner is the first TopThree entry, or a dash when the snapshot or list is null
            // or empty. The points note appears only when the month equals the first of the
            // previous UTC month at midnight; DateTime equality compares ticks only. Example:
            // during April, only a value of March 1 00:00 gets the note.
            try { await ArcBattleUgsServices.EnsureInitializedAsync(); MonthlyRankingSnapshotData snapshot = await Unity.Services.CloudCode.CloudCodeService.Instance.CallModuleEndpointAsync<MonthlyRankingSnapshotData>("ArcBattleBackend", "AdminFinalizeMonthlyRanking", new Dictionary<string,object>{["year"]=monthToFinalize.Year,["month"]=monthToFinalize.Month}); string winner = snapshot?.TopThree?.Count>0 ? snapshot.TopThree[0].DisplayName : "—"; DateTime previousMonth = new DateTime(DateTime.UtcNow.Year,DateTime.UtcNow.Month,1,0,0,0,DateTimeKind.Utc).AddMonths(-1); adminMonthlyMessage = monthToFinalize == previousMonth ? Localization.T($"{monthToFinalize:MM/yyyy} abgeschlossen · Punkte: 1.000 · Sieger: {winner}",$"{monthToFinalize:MM/yyyy} finalized · points: 1,000 · winner: {winner}") : Localization.T($"{monthToFinalize:MM/yyyy} abgeschlossen · Sieger: {winner}",$"{monthToFinalize:MM/yyyy} finalized · winner: {winner}"); }
            catch (Exception ex) { adminMonthlyMessage = Localization.T("Monatsabschluss fehlgeschlagen: ", "Monthly finalization failed: ") + ex.Message; Debug.LogWarning("[RANKING] Manual finalization failed: "+ex.Message); }
            finally { adminMonthlyBusy = false; }
        }
        /// <summary>
        /// The online announcement is reported only for a player who agreed to it by the Discord
        /// tag of the profile (the consent dialog of the profile editor).
        /// </summary>
        private void ReportPlayerOnlineAfterRankingReady()
        {
            // A null profile or tag list makes the comparison null rather than true, so no
            // announcement is started; the async call runs without being awaited.
            if (playerProfileService.Profile?.Tags?.Contains("discord") == true) PublishOnlineMessageAfterRankingReportAsync();
        }
        /// <summary>
        /// Makes up to five attempts, five seconds apart, reusing the cached ranking or fetching it
        /// and storing it in currentPlayerRanking. At most four delays occur, so about 20 seconds
        /// of waiting in total.
        /// </summary>
        private async void PublishOnlineMessageAfterRankingReportAsync() {
            const int attempts=5;
            for(int attempt=1;attempt<=attempts;attempt++) {
                try {
                    PlayerRankingEntry ranking=currentPlayerRanking??(await rankingService.GetMyRankingAsync());
                    // Unity's overloaded equality makes a destroyed component compare equal to
                    // null, so the loop stops after an await once the object is gone.
                    if(this==null) return;
                    if(ranking==null) Debug.LogWarning($"[MESSAGING] Ranking not ready (attempt {attempt}/{attempts}).");
                    else {
                        currentPlayerRanking=ranking;
                        OnlineAnnouncementResultData result=await messagingService.ReportPlayerOnlineAsync();
                        if(this==null) return;
                        if(result?.Published==true) { Debug.Log("[MESSAGING] Online announcement published."); return; }
                        // A Disabled or NotAvailable status, or any NextAllowedAtUtc value, is
                        // final and ends the loop; any other unpublished status is retried.
                        if(result?.Status is "Disabled" or "NotAvailable" || result?.NextAllowedAtUtc.HasValue==true) { Debug.Log("[MESSAGING] Online announcement skipped: "+(result?.Status??"Unknown")+"."); return; }
                        Debug.LogWarning("[MESSAGING] Online announcement not published: "+(result?.Status??"Unknown")+$" (attempt {attempt}/{attempts}).");
                    }
                } catch(Exception ex) { Debug.LogWarning($"[MESSAGING] Online announcement attempt {attempt}/{attempts} failed: "+ex.Message); }
                // No delay follows the last attempt.
                if(attempt<attempts) await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
        private async void ChangeBotAdministrationName()
        {
            // Without a chosen bot there is nothing to rename, and while busy a second request is
            // ignored.
            if (botAdministrationBusy || botAdministrationRenameBot == null) { return; }
            string name = (botAdministrationRenameDraft ?? string.Empty).Trim();
            // The name is trimmed first and must be 3 to 32 characters. char.IsLetterOrDigit
            // accepts Unicode letters, so "Zoë_7" passes but "Bot#1" is rejected for '#'.
            if (name.Length < 3 || name.Length > 32 || name.Any(character => !char.IsLetterOrDigit(character) && character != ' ' && character != '-' && character != '_' && character != '\'')) { botAdministrationRenameMessage = Localization.T("Der Name muss 3–32 Zeichen lang sein. Erlaubt sind Buchstaben, Zahlen, Leerzeichen, -, _ und '.", "The name must be 3–32 characters. Letters, digits, spaces, -, _ and ' are allowed."); return; }
            // The duplicate check ignores case and skips the bot being renamed by reference, so
            // changing only the case of its own name is allowed. If the data or list is null, the
            // check passes.
            if (botAdministrationData?.Bots?.Any(bot => !ReferenceEquals(bot, botAdministrationRenameBot) && string.Equals(bot.DisplayName, name, StringComparison.OrdinalIgnoreCase)) == true) { botAdministrationRenameMessage = Localization.T("Dieser Botname wird bereits verwendet.", "This bot name is already in use."); return; }
            botAdministrationBusy = true; botAdministrationRenameMessage = Localization.T("Name wird gespeichert …", "Saving name …");
            try
            {
                // The bot's current Active state is sent unchanged along with the new name.
                BotAdministrationData data = await botAdministrationService.RenameAsync(botAdministrationRenameBot.Id, botAdministrationRenameBot.Active, name);
                // The returned data replaces the local state before the rename dialog closes.
                ApplyBotAdministrationData(data);
                botAdministrationMessage = Localization.T("Botname gespeichert.", "Bot name saved.");
                // The dialog closes only on success; on failure it stays open with the error in
                // botAdministrationRenameMessage.
                CloseBotAdministrationRename();
            }
            catch (Exception ex) { botAdministrationRenameMessage = Localization.T("Speichern fehlgeschlagen: ", "Save failed: ") + ex.Message; }
            finally { botAdministrationBusy = false; }
        }
    }
}
