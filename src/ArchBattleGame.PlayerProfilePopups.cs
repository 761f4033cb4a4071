/*
 * Draws the player profile screen and its popups with Unity IMGUI and turns pointer, wheel and key
 * input into changes of its state. Draw methods render buttons but ignore their return values.
 * Clicks are resolved in the Update methods, which test the same rects against pointer positions
 * in design coordinates, so a rect changed in one place must be changed in the other.
 * OpenPlayerProfile resets every dialog flag, then fills viewedPlayerProfile and
 * playerProfileAdminStatus asynchronously. The view, editor, hall of honors and moderation dialogs
 * read those two fields and edit draft fields that save methods elsewhere in the class send on.
 * Award rows and icons join AwardCatalog definitions with the player's PlayerAwardData entries by
 * award id.
 */
using System.Linq;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Offers ban durations and a cancel button, plus an unban button only while the viewed
        /// player is currently banned. UpdatePlayerProfileInput maps each of these rects to a
        /// SetViewedPlayerBan call.
        /// </summary>
        void DrawPlayerBanDialog()
        {
            // The translucent full-screen rect dims everything drawn before it, so it must come
            // before the frame and buttons.
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.78f));
            DrawSignalWindowFrame(PlayerProfileBanDialogRect, new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(425, 220, 430, 35), Localization.T("SPIELER SPERREN", "BAN PLAYER"), popupTitleStyle);
            GUI.Label(new Rect(390, 270, 500, 30), Localization.T("Dauer der Sperre auswählen:", "Select ban duration:"), subtitleStyle);
            DrawConfirmButton(PlayerProfileBanOneDayRect, Localization.T("1 TAG", "1 DAY"), Orange);
            DrawConfirmButton(PlayerProfileBanTwoDaysRect, Localization.T("2 TAGE", "2 DAYS"), Orange);
            DrawConfirmButton(PlayerProfileBanThreeDaysRect, Localization.T("3 TAGE", "3 DAYS"), Orange);
            DrawConfirmButton(PlayerProfileBanPermanentRect, Localization.T("DAUERHAFT", "PERMANENT"), Orange);
            DrawConfirmButton(PlayerProfileBanCancelRect, Localization.T("ABBRECHEN", "CANCEL"), Cyan);
            // UpdatePlayerProfileInput repeats this check before unbanning, so the hidden button's
            // rect does nothing when the player is not banned.
            if (IsViewedPlayerBanned())
            {
                DrawConfirmButton(PlayerProfileUnbanRect, Localization.T("ENTSPERREN", "UNBAN"), Cyan);
            }
        }
        /// <summary>
        /// Shows the three reward toggles from the viewed player's admin status. A click flips the
        /// reward through SetViewedPlayerReward in UpdatePlayerProfileInput.
        /// </summary>
        void DrawPlayerRewardsPopup()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.78f));
            DrawSignalWindowFrame(PlayerRewardsPopupRect, new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(425, 132, 430, 35), "REWARDS", popupTitleStyle);

            // If the status or its RewardIds is null, the lifted comparison with true is false, so
            // the reward shows as locked with an empty box.
            bool vanguardUnlocked = playerProfileAdminStatus?.RewardIds?.Contains("kickstarter-vanguard") == true;
            // The unlocked state picks both the check mark and the selected style. The button's
            // return value is unused because input is handled elsewhere.
            GUI.Button(PlayerRewardsVanguardRect, $"{(vanguardUnlocked ? "✓" : "□")}  VANGUARD (KICKSTARTER)", vanguardUnlocked ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(390, 252, 500, 42), Localization.T("Schaltet zusätzliche exklusive Profilbilder frei.", "Unlocks additional exclusive profile pictures."), rankingMutedStyle);
            bool founderUnlocked = playerProfileAdminStatus?.RewardIds?.Contains("kickstarter-founder") == true;
            GUI.Button(PlayerRewardsFounderRect, $"{(founderUnlocked ? "✓" : "□")}  FOUNDER BADGE (KICKSTARTER)", founderUnlocked ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(390, 362, 500, 42), Localization.T("Founder-Auszeichnung für Hall of Honor, Profil und Liga.", "Founder award for Hall of Honor, profile and league."), rankingMutedStyle);
            bool armyColorsUnlocked = playerProfileAdminStatus?.RewardIds?.Contains("kickstarter-army-colors") == true;
            GUI.Button(PlayerRewardsArmyColorsRect, $"{(armyColorsUnlocked ? "✓" : "□")}  SET YOUR ARMY COLORS (KICKSTARTER)", armyColorsUnlocked ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(390, 472, 500, 42), Localization.T("Schaltet den Army Designer für eigene Armeefarben frei.", "Unlocks the Army Designer for custom army colors."), rankingMutedStyle);
            GUI.Button(PlayerRewardsCloseRect, Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
        }
        /// <summary>
        /// A player counts as banned only when the status was loaded and either the permanent flag
        /// is set or the expiry lies ahead of DateTime.UtcNow. A null expiry makes the lifted
        /// comparison false. An expiry one hour past now gives true, one second before now gives
        /// false. DateTime comparison ignores Kind, so the stored value is compared as if it were
        /// UTC.
        /// </summary>
        bool IsViewedPlayerBanned()
        {
            return playerProfileAdminStatus is not null &&
                   (playerProfileAdminStatus.IsPermanentlyBanned ||
                    playerProfileAdminStatus.BanExpiresAtUtc > System.DateTime.UtcNow);
        }

        // Shows the whole catalogue of a category, earned entries first.
        System.Collections.Generic.List<AwardDefinition> HallAwardDefinitions(AwardCategory category)
        {
            // Booleans sort false before true, so OrderByDescending puts earned awards first.
            // FindProfileAward returns null for unearned ids, and the null comparison gives false.
            // Ties go to higher SortPriority, then to ascending name with the default string
            // comparer. FindProfileAward scans the profile's awards once per catalog item.
            return AwardCatalog.All
                .Where(item => item.Category == category)
                .OrderByDescending(item => FindProfileAward(item.Id)?.Count > 0)
                .ThenByDescending(item => item.SortPriority)
                .ThenBy(item => item.Name)
                .ToList();
        }

        /// <summary>
        /// Returns the first entry with this exact ordinal id and a positive count. A missing
        /// profile, a missing awards list or only zero-count entries all give null. Callers treat a
        /// non-null result as "earned".
        /// </summary>
        PlayerAwardData FindProfileAward(string awardId)
        {
            return viewedPlayerProfile?.Awards?.FirstOrDefault(item =>
                item != null &&
                item.Count > 0 &&
                string.Equals(item.AwardId, awardId, System.StringComparison.Ordinal));
        }

        /// <summary>
        /// Yields the viewed profile's earned, known awards, highest priority first and newest
        /// first within the same priority. The profile view takes the first four of them.
        /// </summary>
        System.Collections.Generic.List<PlayerAwardData> ProfileAwardsByPriority()
        {
            // A copy is sorted and filtered so the profile's own list keeps its order and
            // contents.
            var awards = new System.Collections.Generic.List<PlayerAwardData>(viewedPlayerProfile?.Awards ?? new System.Collections.Generic.List<PlayerAwardData>());
            // Dropping ids unknown to the catalog here lets the comparator below look up both
            // definitions without checking the result.
            awards.RemoveAll(item => item is null || item.Count <= 0 || !AwardCatalog.TryGet(item.AwardId, out _));
            // The founder award is listed only when the profile chose to show its founder badge.
            if (viewedPlayerProfile?.ShowFounderBadge != true)
            {
                awards.RemoveAll(item => item.AwardId == "kickstarter-founder");
            }

            // List.Sort is not stable, so entries equal in both keys may come out in any order.
            awards.Sort((left, right) =>
            {
                AwardCatalog.TryGet(left.AwardId, out AwardDefinition leftDefinition);
                AwardCatalog.TryGet(right.AwardId, out AwardDefinition rightDefinition);
                // Right is compared to left to get descending order, for example priorities 5 and
                // 2 give the 5 first.
                int priority = rightDefinition.SortPriority.CompareTo(leftDefinition.SortPriority);
                return priority != 0 ? priority : right.LastEarnedAt.CompareTo(left.LastEarnedAt);
            });
            return awards;
        }

        /// <summary>
        /// Draws one award cell: the sprite fitted into the rect, a count badge, an optional name
        /// below, and an invisible label that carries the tooltip. An id unknown to the catalog
        /// draws nothing at all.
        /// </summary>
        void DrawAwardIcon(Rect rect, PlayerAwardData award, bool showName = false)
        {
            if (!AwardCatalog.TryGet(award.AwardId, out AwardDefinition definition))
            {
                return;
            }

            // GUI.color is global IMGUI state. It is saved here and restored after the sprite and
            // badge, so the fade of unearned awards does not leak into later controls.
            Color oldColor = GUI.color;
            if (award.Count <= 0)
            {
                // Unearned entries keep their tint but drop to 0.28 alpha.
                GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, 0.28f);
            }

            // With a name shown, the bottom 34 units of the rect are kept for the label and the
            // sprite gets the rest.
            float labelHeight = showName ? 34f : 0f;
            Sprite sprite = definition.Sprite;
            if (sprite != null)
            {
                // textureRect is in pixels of the atlas texture. Dividing by the texture size
                // gives the 0–1 UV rect, for example x 128 and width 64 on a 512-wide texture give
                // UV x 0.25 and width 0.125.
                Rect source = sprite.textureRect;
                Rect cropStretch = new Rect(
                    source.x / sprite.texture.width,
                    source.y / sprite.texture.height,
                    source.width / sprite.texture.width,
                    source.height / sprite.texture.height
                );
                Rect slot = new Rect(rect.x, rect.y, rect.width, rect.height - labelHeight);
                // Cropped sprites are stretched by `cropStretch`; keep that source aspect.
                float scale = Mathf.Min(slot.width / source.width, slot.height / source.height);
                // The scaled sprite is centred in the slot. In the 52×60 example it starts 26 − 15
                // = 11 units from the slot's left edge.
                Rect iconRect = new Rect(
                    slot.center.x - source.width * scale * 0.5f,
                    slot.center.y - source.height * scale * 0.5f,
                    source.width * scale,
                    source.height * scale
                );
                // The last argument turns on alpha blending, so transparent parts of the sprite
                // show the panel behind them.
                GUI.DrawTextureWithTexCoords(iconRect, sprite.texture, cropStretch, true);
            }

            // A single award shows no badge. Two or more show "×" and the count, for example "×3".
            string count = award.Count > 1 ? "×" + award.Count : string.Empty;
            if (count.Length > 0)
            {
                // The badge takes a 30-unit-wide strip at the top-right corner of the rect.
                GUI.Label(new Rect(rect.x + rect.width - 30f, rect.y + 3f, 30f, 22f), count, popupLabelStyle);
            }

            GUI.color = oldColor;

            if (showName)
            {
                // The style is copied from controlHintStyle on every call, so the size, alignment
                // and colour changes stay off the shared style.
                GUIStyle labelStyle = new GUIStyle(controlHintStyle)
                {
                    fontSize = 12,
                    alignment = TextAnchor.UpperCenter,
                    wordWrap = true
                };
                if (award.Count <= 0)
                {
                    // Unearned names get a fixed muted blue-grey instead of the style's colour,
                    // because the alpha fade was already undone above.
                    labelStyle.normal.textColor = new Color32(151, 178, 194, 255);
                }

                // The name label reaches 4 units past each side of the cell so longer names wrap
                // less.
                GUI.Label(new Rect(rect.x - 4f, rect.y + rect.height - labelHeight, rect.width + 8f, labelHeight), definition.Name, labelStyle);
            }

            // The tooltip holds the name, the count when above one, and the description on a new
            // line.
            string tooltip = definition.Name + (award.Count > 1 ? " ×" + award.Count : "") + "\n" + definition.Description;
            // An empty label with GUIStyle.none draws nothing but places the tooltip over the
            // whole rect, and IMGUI reports it through GUI.tooltip while the pointer hovers there.
            GUI.Label(rect, new GUIContent(string.Empty, tooltip), GUIStyle.none);
        }

        // Renders the founder award as a badge.
        static void DrawFounderBadge(Rect rect)
        {
            // Nothing is drawn if the catalog has no founder entry or that entry has no sprite.
            if (!AwardCatalog.TryGet("kickstarter-founder", out AwardDefinition definition))
            {
                return;
            }

            Sprite sprite = definition.Sprite;
            if (sprite == null)
            {
                return;
            }

            Rect source = sprite.textureRect;
            Rect cropStretch = new Rect(
                source.x / sprite.texture.width,
                source.y / sprite.texture.height,
                source.width / sprite.texture.width,
                source.height / sprite.texture.height
            );
            // Unlike DrawAwardIcon, the sprite is stretched over the whole rect with no aspect
            // fitting.
            GUI.DrawTextureWithTexCoords(rect, sprite.texture, cropStretch, true);
        }

        // Yearly titles carry the year of the title itself.
        System.Collections.Generic.List<string> ProfilePrestigeTitleLabels()
        {
            // Only the chosen titles the player has actually earned and that exist in the catalog
            // become labels, at most five of them, in the order chosen.
            var labels = new System.Collections.Generic.List<string>();
            // A profile without a selection gives an empty list, so the view shows no title line.
            System.Collections.Generic.IReadOnlyList<string> selectedTitles = viewedPlayerProfile?.SelectedPrestigeTitleIds ?? new System.Collections.Generic.List<string>();
            foreach (string titleId in selectedTitles)
            {
                PlayerAwardData award = FindProfileAward(titleId);
                if (award is not null && AwardCatalog.TryGet(titleId, out AwardDefinition definition))
                {
                    string label = definition.Name;
                    // A yearly-winner title shows its own year after the name. Any other title
                    // earned several times is prefixed with its count, for example Count 3 gives
                    // "3× Name".
                    if (titleId == "yearly-winner" && award.Year.HasValue)
                    {
                        label += " " + award.Year.Value;
                    }
                    else if (award.Count > 1)
                    {
                        label = award.Count + "× " + label;
                    }

                    labels.Add(label);
                    // The cap of five matches the five titles UpdatePlayerHonorsPointer lets the
                    // player select.
                    if (labels.Count == 5)
                    {
                        break;
                    }
                }
            }

            return labels;
        }

        /// <summary>
        /// This reads playerAwardDetail without a null check, so it may only run while that field
        /// is set. An id missing from the catalog draws nothing.
        /// </summary>
        void DrawPlayerAwardDetail()
        {
            if (!AwardCatalog.TryGet(playerAwardDetail.AwardId, out AwardDefinition definition))
            {
                return;
            }

            // UpdatePlayerProfileInput uses the same literal rect to close the detail on a press
            // outside it, so both must change together.
            Rect panel = new Rect(335, 155, 610, 405);
            // Here the dimming covers a region around the panel, not the whole design area as the
            // other dialogs do.
            DrawSolidRect(new Rect(210, 110, 860, 590), new Color(0, 0, 0, 0.78f));
            DrawSignalWindowFrame(panel, new Color32(3, 15, 26, 255));
            GUI.Button(PlayerAwardDetailCloseRect, "×", buttonStyle);

            // The award passed in keeps its real count, so an unearned award opened from the hall
            // appears faded here too.
            DrawAwardIcon(new Rect(370, 205, 132, 150), playerAwardDetail);
            GUI.Label(new Rect(520, 205, 370, 40), definition.Name, popupTitleStyle);
            GUIStyle textStyle = new GUIStyle(rankingRowStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            GUI.Label(new Rect(520, 250, 370, 70), definition.Description, textStyle);

            GUI.Label(new Rect(520, 330, 370, 24), Localization.T("ANZAHL", "COUNT") + ": " + playerAwardDetail.Count, rankingHeaderStyle);
            // Entries built as placeholders for unearned awards leave their dates at default,
            // which FormatAwardDate shows as a dash.
            GUI.Label(new Rect(370, 375, 520, 24), Localization.T("ERSTMALS", "FIRST EARNED") + ": " + FormatAwardDate(playerAwardDetail.FirstEarnedAt), rankingMutedStyle);
            GUI.Label(new Rect(370, 403, 520, 24), Localization.T("ZULETZT", "LAST EARNED") + ": " + FormatAwardDate(playerAwardDetail.LastEarnedAt), rankingMutedStyle);

            // An empty string means no period is known, and then the PERIODS line is left out.
            string periods = AwardPeriodsLabel(playerAwardDetail);
            if (periods.Length > 0)
            {
                GUIStyle periodStyle = new GUIStyle(rankingMutedStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
                GUI.Label(new Rect(370, 438, 520, 72), Localization.T("ZEITRÄUME", "PERIODS") + ": " + periods, periodStyle);
            }
        }

        static string FormatAwardDate(System.DateTime value)
        {
            // default(DateTime) stands for "no date" and becomes a dash. ToUniversalTime treats an
            // Unspecified kind as local time before converting it. The invariant culture keeps the
            // digits and separators the same whatever the device language.
            return value == default ? "—" : value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);
        }

        string AwardPeriodsLabel(PlayerAwardData award)
        {
            // Collects every recorded period of this award from the viewed profile, formats each
            // one, drops empty texts and removes duplicate texts.
            var periods = (viewedPlayerProfile?.AwardPeriods ?? new System.Collections.Generic.List<PlayerAwardPeriodData>())
                .Where(item => string.Equals(item.AwardId, award.AwardId, System.StringComparison.Ordinal))
                .Select(FormatAwardPeriod)
                .Where(item => item.Length > 0)
                .Distinct()
                .ToList();
            // With no recorded period, the award entry's own year, month and season are used as a
            // single period.
            if (periods.Count == 0)
            {
                periods.Add(FormatAwardPeriod(new PlayerAwardPeriodData
                {
                    AwardId = award.AwardId,
                    Year = award.Year,
                    Month = award.Month,
                    SeasonId = award.SeasonId
                }));
            }
            // A fallback with no year or season formats to an empty string. Removing it here lets
            // the caller skip the PERIODS line.
            periods.RemoveAll(string.IsNullOrEmpty);
            // For example, two periods join as "03/YYYY · 04/YYYY".
            return string.Join(" · ", periods);
        }

        static string FormatAwardPeriod(PlayerAwardPeriodData period)
        {
            // A month with a year gives "MM/YYYY" with zero padding, for example month 3 gives
            // "03/" and then the four-digit year. A year alone gives four digits. A month without
            // a year gives nothing.
            string value = period.Month.HasValue && period.Year.HasValue
                ? $"{period.Month.Value:D2}/{period.Year.Value:D4}"
                : period.Year.HasValue
                    ? period.Year.Value.ToString("D4")
                    : string.Empty;
            if (!string.IsNullOrWhiteSpace(period.SeasonId))
            {
                // The season id is added after " · ", or stands alone when there was no year.
                value = value.Length == 0 ? period.SeasonId : value + " · " + period.SeasonId;
            }

            return value;
        }

        static string AwardCategoryName(AwardCategory category)
        {
            // Any category other than Ranking, Combat or Alliance falls under the special / legacy
            // heading.
            return category == AwardCategory.Ranking ? Localization.T("RANKING", "RANKING")
                : category == AwardCategory.Combat ? Localization.T("KAMPF", "COMBAT")
                : category == AwardCategory.Alliance ? Localization.T("ALLIANZ", "ALLIANCE")
                : Localization.T("SPEZIAL / LEGACY", "SPECIAL / LEGACY");
        }

        static string AwardOverviewSummary(AwardDefinition definition)
        {
            // The English text gets " AWARD" with a space, while the German text joins its suffix
            // with a hyphen.
            string category = AwardCategoryName(definition.Category) + Localization.T("-AUSZEICHNUNG", " AWARD");
            if (string.IsNullOrEmpty(definition.Tier))
            {
                return category;
            }

            // Three tiers have localized names, and any other non-empty tier is shown exactly as
            // stored.
            string tier = definition.Tier switch
            {
                "Silver" => Localization.T("Silber", "Silver"),
                "Platinum" => Localization.T("Platin", "Platinum"),
                "Legendary" => Localization.T("Legendär", "Legendary"),
                _ => definition.Tier
            };
            return category + " · " + tier;
        }

        static void DrawAwardDefinitionIcon(Rect rect, AwardDefinition definition)
        {
            // A null definition or a definition without a sprite draws nothing. The sprite fills
            // the whole rect with no aspect fitting.
            Sprite sprite = definition?.Sprite;
            if (sprite == null)
            {
                return;
            }

            Rect source = sprite.textureRect;
            Rect cropStretch = new Rect(
                source.x / sprite.texture.width,
                source.y / sprite.texture.height,
                source.width / sprite.texture.width,
                source.height / sprite.texture.height
            );
            GUI.DrawTextureWithTexCoords(rect, sprite.texture, cropStretch, true);
        }

        void CloseAwardOverview()
        {
            // The drag flag is also cleared so a drag from the last visit does not go on scrolling
            // when the overview opens again.
            awardOverviewOpen = false;
            awardOverviewScrollDragging = false;
        }

        // Every award of the catalogue, by category and priority, with how often the local player earned it.
        void DrawAwardOverview()
        {
            // Categories follow their enum order, and higher priority comes first within each.
            // Unlike the hall, there is no name tie-break.
            var awards = AwardCatalog.All.OrderBy(item => item.Category).ThenByDescending(item => item.SortPriority).ToList();
            // Earned counts come from the local player's own profile in playerProfileService, not
            // from the profile being viewed.
            var earned = playerProfileService?.Profile?.Awards ?? new System.Collections.Generic.List<PlayerAwardData>();
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(AwardOverviewPanelRect, new Color32(0x03, 0x0f, 0x1a, 252));
            GUI.Label(new Rect(80f, 45f, 800f, 44f), Localization.T("AUSZEICHNUNGEN", "AWARDS"), rankingTitleStyle);
            // An award counts as earned when at least one entry with its id has a positive count.
            int earnedCount = awards.Count(item => earned.Any(award => award != null && award.AwardId == item.Id && award.Count > 0));
            GUI.Label(new Rect(80f, 88f, 800f, 28f), Localization.T($"{earnedCount} von {awards.Count} verdient", $"{earnedCount} of {awards.Count} earned"), rankingHeaderStyle);
            GUI.Button(AwardOverviewCloseRect, Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
            // Inside the group, coordinates are relative to AwardOverviewListRect and drawing is
            // clipped to it. That is how rows scrolled out of range disappear.
            GUI.BeginGroup(AwardOverviewListRect);
            for (int index = 0; index < awards.Count; index++)
            {
                AwardDefinition definition = awards[index];
                // Each row is 92 units high and moves up by the scroll offset.
                // UpdateAwardOverviewInput uses the same 92 for its steps and its maximum.
                float top = index * 92f - awardOverviewScroll.y;
                // Unlike FindProfileAward, this adds the counts of every entry with the id, so two
                // entries with counts 1 and 2 show "×3".
                int count = earned.Where(award => award != null && award.AwardId == definition.Id).Sum(award => award.Count);
                Color oldColor = GUI.color;
                // As in DrawAwardIcon, an award not yet earned is drawn faded.
                if (count <= 0) GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, 0.28f);
                DrawAwardDefinitionIcon(new Rect(10f, top + 6f, 70f, 80f), definition);
                GUI.color = oldColor;
                GUI.Label(new Rect(95f, top + 6f, 700f, 28f), definition.Name, popupLabelStyle);
                GUI.Label(new Rect(95f, top + 34f, 700f, 22f), AwardOverviewSummary(definition), rankingHeaderStyle);
                GUI.Label(new Rect(95f, top + 58f, 820f, 26f), definition.Description, rankingMutedStyle);
                // The status reads earned with a count when above one, not earned yet for
                // implemented awards, and coming soon for awards not yet implemented.
                GUI.Label(new Rect(880f, top + 6f, 250f, 28f), count > 0 ? Localization.T("VERDIENT", "EARNED") + (count > 1 ? " ×" + count : string.Empty)
                    : definition.IsImplemented ? Localization.T("NOCH NICHT VERDIENT", "NOT EARNED YET") : Localization.T("BALD VERFÜGBAR", "COMING SOON"), count > 0 ? popupLabelStyle : rankingMutedStyle);
            }
            GUI.EndGroup();
        }

        void UpdateAwardOverviewInput()
        {
            // The maximum scroll is the list height minus the viewport height, never below zero.
            // For example 20 awards make 1840 units, and with a 500-unit viewport the limit is
            // 1340.
            float maxScroll = Mathf.Max(0f, AwardCatalog.All.Count() * 92f - AwardOverviewListRect.height);
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // The arrow keys step one 92-unit row and Page Up/Down step one viewport height. The
            // clamp below keeps the result in range.
            if (keyboard?.upArrowKey.wasPressedThisFrame == true) awardOverviewScroll.y -= 92f;
            if (keyboard?.downArrowKey.wasPressedThisFrame == true) awardOverviewScroll.y += 92f;
            if (keyboard?.pageUpKey.wasPressedThisFrame == true) awardOverviewScroll.y -= AwardOverviewListRect.height;
            if (keyboard?.pageDownKey.wasPressedThisFrame == true) awardOverviewScroll.y += AwardOverviewListRect.height;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // The pointer is converted to design coordinates before the hit test. Any wheel
            // movement above 0.01 scrolls exactly one row per frame, in the wheel's direction
            // only.
            if (mouse != null && AwardOverviewListRect.Contains(ScreenToDesign(mouse.position.ReadValue())) && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f)
                awardOverviewScroll.y -= Mathf.Sign(mouse.scroll.ReadValue().y) * 92f;
            if (awardOverviewScrollDragging)
            {
                // Dragging the list up shows the awards further down.
                if (TryGetHeldPointer(out Vector2 held))
                {
                    // The offset grows by how far the pointer moved up since the last frame. Then
                    // the reference point moves to the current position.
                    awardOverviewScroll.y += awardOverviewLastPointer.y - held.y;
                    awardOverviewLastPointer = held;
                }
                if (TryGetPointerRelease(out _)) awardOverviewScrollDragging = false;
            }
            // Clamping after every source of change keeps the offset between 0 and maxScroll.
            awardOverviewScroll.y = Mathf.Clamp(awardOverviewScroll.y, 0f, maxScroll);
            // A press on the close rect closes the overview. A press inside the list starts a drag
            // from that point.
            if (!TryGetPointerPress(out Vector2 point)) return;
            if (AwardOverviewCloseRect.Contains(point)) CloseAwardOverview();
            else if (AwardOverviewListRect.Contains(point))
            {
                awardOverviewScrollDragging = true;
                awardOverviewLastPointer = point;
            }
        }

        /// <summary>
        /// Shows the drafted portrait, the faction tabs, a five-cell page of portraits, the bio
        /// text area, the tag toggles and the save and cancel buttons.
        /// UpdatePlayerProfileEditorPress and UpdatePlayerProfileInput react to the same rects.
        /// </summary>
        void DrawPlayerProfileEditor()
        {
            DrawCommanderProfileImage(new Rect(250, 145, 220, 275), profileCommanderDraft);
            // With Vanguard available there are three 160-wide tabs at x 500, 680 and 860, and
            // otherwise two 250-wide tabs at 500 and 770. UpdatePlayerProfileEditorPress rebuilds
            // these rects with the same numbers.
            bool vanguardAvailable = VanguardCommanderProfilesAvailable();
            float factionButtonWidth = vanguardAvailable ? 160f : 250f;
            GUI.Button(new Rect(500, 130, factionButtonWidth, 36), "HELION",
                profileCommanderFaction == 0 ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Button(new Rect(vanguardAvailable ? 680 : 770, 130, factionButtonWidth, 36), "DOMINION",
                profileCommanderFaction == 1 ? difficultySelectedStyle : difficultyButtonStyle);
            if (vanguardAvailable)
            {
                GUI.Button(new Rect(860, 130, factionButtonWidth, 36), "VANGUARD",
                    profileCommanderFaction == 2 ? difficultySelectedStyle : difficultyButtonStyle);
            }
            // The arrows look selected while another page exists in that direction. The last page
            // starts at 5 for Vanguard and at 15 for the other factions, the same limits
            // ShiftPlayerProfileCommanderChoices clamps to.
            GUI.Button(PlayerProfileCommanderPreviousRect, "‹",
                profileCommanderStart > 0 ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Button(PlayerProfileCommanderNextRect, "›",
                profileCommanderStart < (profileCommanderFaction == 2 ? 5 : 15)
                    ? difficultySelectedStyle
                    : difficultyButtonStyle);
            // Vanguard has eight portraits, so page start 0 shows 5 cells and start 5 shows 3. The
            // other factions always show 5, and start 15 shows numbers 16 to 20.
            int visibleCount = profileCommanderFaction == 2
                ? Mathf.Min(5, 8 - profileCommanderStart)
                : 5;
            for (int offset = 0; offset < visibleCount; offset++)
            {
                int cellNumber = profileCommanderStart + offset + 1;
                // Ids are the faction prefix plus a 1-based number, for example start 5 and offset
                // 2 on Dominion give "dominion-8".
                string profileId = (profileCommanderFaction == 0
                    ? "helion-"
                    : profileCommanderFaction == 1 ? "dominion-" : "vanguard-") + cellNumber;
                // Cells sit 86 units apart from x 548, and their positions come from
                // PlayerProfileCommanderChoiceRect.
                Rect rect = PlayerProfileCommanderChoiceRect(offset);
                DrawCommanderProfileImage(rect, profileId);
                if (string.Equals(profileCommanderDraft, profileId, System.StringComparison.Ordinal))
                {
                    DrawCellOutline(rect, MenuYellow, 3f);
                }

                // The transparent button only gives the cell hover and press styling. Picking
                // happens on pointer release in UpdatePlayerProfileInput, so a swipe is not taken
                // for a pick.
                GUI.Button(rect, GUIContent.none, menuHotspotStyle);
            }

            GUI.Label(new Rect(500, 280, 300, 22), Localization.T("BIO (MAX. 200 ZEICHEN)", "BIO (MAX. 200 CHARACTERS)"), rankingHeaderStyle);
            GUIStyle textAreaStyle = new GUIStyle(rankingInputStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            const string bioControlName = "PlayerProfileBio";
            // Naming the next control lets GUI.FocusControl find the text area by this name.
            GUI.SetNextControlName(bioControlName);
            // The 200 passed to TextArea stops typing past 200 characters. A null draft is shown
            // as empty text.
            profileBioDraft = GUI.TextArea(PlayerProfileBioRect, profileBioDraft ?? string.Empty,
                200, textAreaStyle);
            // UpdatePlayerProfileEditorPress raises this flag when the bio rect is pressed. It is
            // cleared after one use so focus is not forced again on every frame.
            if (focusPlayerProfileBio)
            {
                GUI.FocusControl(bioControlName);
                focusPlayerProfileBio = false;
            }

            GUI.Label(new Rect(500, 451, 500, 20), Localization.T("Keine E-Mail, Telefonnummern oder externen Links eingeben.", "Do not enter email, phone numbers, or external links."), rankingMutedStyle);

            // Each allowed tag gets a button in a four-column grid, styled as selected while the
            // draft contains it.
            for (int index = 0; index < PlayerProfileRules.AllowedTags.Length; index++)
            {
                string tag = PlayerProfileRules.AllowedTags[index];
                Rect rect = PlayerProfileTagRect(index);
                bool selected = profileTagsDraft.Contains(tag);
                GUI.Button(rect, PlayerProfileTagLabel(tag), selected ? difficultySelectedStyle : difficultyButtonStyle);
            }

            if (!string.IsNullOrEmpty(playerProfileMessage))
            {
                GUI.Label(new Rect(250, 550, 540, 28), playerProfileMessage, rankingMutedStyle);
            }

            // Save and cancel are disabled while a save is running. GUI.enabled is global, so its
            // earlier value is restored afterwards.
            bool oldEnabled = GUI.enabled;
            GUI.enabled = !playerProfileSaving;
            GUI.Button(PlayerProfileCancelRect, Localization.T("ABBRECHEN", "CANCEL"), difficultyButtonStyle);
            GUI.Button(PlayerProfileEditRect, playerProfileSaving ? Localization.T("SPEICHERT …", "SAVING …") : Localization.T("SPEICHERN", "SAVE"), difficultySelectedStyle);
            GUI.enabled = oldEnabled;
        }

        static Rect PlayerProfileCommanderChoiceRect(int index)
        {
            // Five cells of 72×72 at x 548, 634, 720, 806 and 892, all at y 176.
            return new Rect(548 + index * 86, 176, 72, 72);
        }

        static Rect PlayerProfileTagRect(int index)
        {
            // Four tags per row, 190 units apart, with rows 40 apart. For example index 5 goes to
            // column 1, row 1, which is (440, 525).
            return new Rect(250 + (index % 4) * 190, 485 + (index / 4) * 40, 178, 32);
        }

        /// <summary>
        /// Asks before adding the Discord tag. A yes in UpdatePlayerProfileInput adds the tag to
        /// the draft, and a no only closes the dialog.
        /// </summary>
        void DrawPlayerProfileDiscordConsent()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.78f));
            DrawSignalWindowFrame(ConfirmPanelRect, new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(425, 245, 430, 35), "Discord Online Announcements", popupTitleStyle);
            GUIStyle messageStyle = new GUIStyle(subtitleStyle) { wordWrap = true, alignment = TextAnchor.UpperCenter };
            GUI.Label(new Rect(435, 315, 410, 82), "Allow ArcBattle to announce your callsign when you come online.", messageStyle);
            DrawConfirmButton(ConfirmYesRect, Localization.T("JA", "YES"), Orange);
            DrawConfirmButton(ConfirmNoRect, Localization.T("NEIN", "NO"), Cyan);
        }

        void DrawCommanderProfileImage(Rect rect, string profileId)
        {
            DrawChamferedFrame(rect, new Color32(2, 16, 27, 255), new Color32(24, 91, 139, 255), 1f, 5f);
            // Ids that cannot be resolved, and sheets that are not loaded, show a "no image" text
            // inside the frame.
            if (!TryGetCommanderProfileCell(profileId, out Texture2D sheet, out int cell) || sheet == null)
            {
                GUI.Label(rect, Localization.T("KEIN BILD", "NO IMAGE"), controlHintStyle);
                return;
            }

            // Sheets hold two rows of five portraits. Unity UVs start at the bottom, so the top
            // row (row 0) uses v 0.5 and the bottom row uses v 0. For example cell 7 is column 2,
            // row 1, which gives UV rect (0.4, 0, 0.2, 0.5).
            int column = cell % 5;
            int row = cell / 5;
            GUI.DrawTextureWithTexCoords(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), sheet,
                new Rect(column * 0.2f, row == 0 ? 0.5f : 0f, 0.2f, 0.5f), true);
        }

        bool TryGetCommanderProfileCell(string profileId, out Texture2D sheet, out int cell)
        {
            // The outputs are reset first so every false return leaves a null sheet and cell 0.
            sheet = null;
            cell = 0;
            if (!PlayerProfileRules.IsValidCommanderProfileId(profileId) || string.IsNullOrEmpty(profileId))
            {
                return false;
            }

            // The split and parse expect the "faction-number" shape of the ids built in this file.
            string[] parts = profileId.Split('-');
            int imageNumber = int.Parse(parts[1]);
            if (parts[0] == "vanguard")
            {
                // All Vanguard portraits sit on one sheet, so number n maps to cell n − 1.
                cell = imageNumber - 1;
                sheet = vanguardCommanderProfiles;
                return true;
            }

            // Helion and Dominion portraits are spread over two sheets of 10 cells each. Numbers above that count use the second sheet, and the modulo turns the
            // number into a 0-based cell.
            bool secondPair = imageNumber > 10;
            // For example helion-13 gives the second sheet, cell 2, and helion-10 gives the first
            // sheet, cell 9.
            cell = (imageNumber - 1) % 10;
            sheet = parts[0] == "helion"
                ? secondPair ? helionCommanderProfiles2 : helionCommanderProfiles1
                : secondPair ? dominionCommanderProfiles2 : dominionCommanderProfiles1;
            return true;
        }

        bool VanguardCommanderProfilesAvailable()
        {
            // The Vanguard tab needs both the loaded sheet and the kickstarter-vanguard id among
            // the viewed profile's unlocked rewards.
            return vanguardCommanderProfiles != null &&
                   (viewedPlayerProfile?.UnlockedRewardIds?.Contains("kickstarter-vanguard") == true);
        }

        static string PlayerProfileTagLabel(string tag)
        {
            // Known tags get display names, localized where needed. Any other tag is shown as its
            // raw id.
            return tag == "pvp" ? "PvP"
                : tag == "arena" ? Localization.T("Arenakampf", "Arena Fight")
                : tag == "casual" ? Localization.T("Gelegenheitsspieler", "Casual")
                : tag == "competitive" ? Localization.T("Kompetitiv", "Competitive")
                : tag == "discord" ? "Discord"
                : tag == "looking-alliance" ? Localization.T("Sucht Allianz", "Looking for alliance")
                : tag == "looking-players" ? Localization.T("Sucht Mitspieler", "Looking for players")
                : tag;
        }


        /// <summary>
        /// The method is async void, so failures must not escape. Its try/catch turns them into a
        /// message and a log warning.
        /// </summary>
        async void OpenPlayerProfile(string playerId, bool editOwnProfile)
        {
            if (string.IsNullOrWhiteSpace(playerId)) return;
            // Every sub-dialog, selection and message from a previously viewed profile is cleared
            // before loading starts.
            ResetListScrollDragState();
            playerProfileOpen = true;
            playerProfileEditing = false;
            playerHonorsOpen = false;
            playerAwardDetail = null;
            playerPrestigeSelection = false;
            playerProfileLoading = true;
            playerProfileAdminBusy = false;
            playerProfileDeleteConfirmationOpen = false;
            playerProfileOwnDeleteConfirmation = false;
            playerProfileBanDialogOpen = false;
            playerRewardsPopupOpen = false;
            playerProfileDiscordConsentOpen = false;
            playerProfileAdminStatus = null;
            playerProfileMessage = string.Empty;
            // A placeholder that holds only the id lets the draw code run during loading. It also
            // lets later checks tell whether this request is still the current one.
            viewedPlayerProfile = new PlayerProfileData { PlayerId = playerId };
            try
            {
                PlayerProfileData profile = await playerProfileService.GetProfileAsync(playerId);
                // If the profile was closed or another player was opened during the await, this
                // stale result is dropped.
                if (!playerProfileOpen || viewedPlayerProfile.PlayerId != playerId) return;
                viewedPlayerProfile = profile;
                // The admin status is loaded separately so its failure does not hide the profile
                // itself.
                try
                {
                    playerProfileAdminStatus = await playerProfileService.GetAdminAccountStatusAsync(playerId);
                }
                catch (System.Exception)
                {
                    // Ordinary accounts may not expose privileged ban metadata.
                    playerProfileAdminStatus = null;
                }
                // The same staleness check runs after the second await before the editor may
                // start.
                if (!playerProfileOpen || viewedPlayerProfile.PlayerId != playerId) return;
                // Edit mode starts only after the profile is loaded, because
                // BeginPlayerProfileEdit copies its fields into the drafts.
                if (editOwnProfile) BeginPlayerProfileEdit();
            }
            catch (System.Exception ex)
            {
                // The error text is shown only if this request still owns the screen.
                if (playerProfileOpen && viewedPlayerProfile.PlayerId == playerId)
                {
                    playerProfileMessage = Localization.T("Profil konnte nicht geladen werden.", "Could not load profile.");
                }
                Debug.LogWarning("[PROFILE] Load failed: " + ex.Message);
            }
            finally
            {
                // Only the current request clears the loading flag, so an older request that
                // finishes late leaves a newer load's flag alone.
                if (playerProfileOpen && viewedPlayerProfile.PlayerId == playerId) playerProfileLoading = false;
            }
        }

        void BeginPlayerProfileEdit()
        {
            // The drafts are copies, so cancelling the editor leaves viewedPlayerProfile
            // unchanged.
            playerProfileEditing = true;
            profileCommanderDraft = viewedPlayerProfile.CommanderProfileId ?? string.Empty;
            profileBioDraft = viewedPlayerProfile.Bio ?? string.Empty;
            profileTagsDraft.Clear();
            profileTagsDraft.AddRange(viewedPlayerProfile.Tags ?? new System.Collections.Generic.List<string>());
            // The faction tab follows the draft's prefix. Empty or unknown ids fall back to Helion
            // (0).
            profileCommanderFaction = profileCommanderDraft.StartsWith("vanguard-", System.StringComparison.Ordinal) ? 2
                : profileCommanderDraft.StartsWith("dominion-", System.StringComparison.Ordinal) ? 1 : 0;
            if (PlayerProfileRules.IsValidCommanderProfileId(profileCommanderDraft) && !string.IsNullOrEmpty(profileCommanderDraft))
            {
                int imageNumber = int.Parse(profileCommanderDraft.Split('-')[1]);
                // The page start is the number rounded down to a multiple of five, then clamped.
                // For example dominion-12 gives (11 / 5) × 5 = 10, and vanguard-8 gives 5.
                profileCommanderStart = Mathf.Clamp(((imageNumber - 1) / 5) * 5, 0, profileCommanderFaction == 2 ? 5 : 15);
            }
            else
            {
                profileCommanderStart = 0;
            }
            // A swipe left over from an earlier edit would otherwise be resolved on the next
            // release.
            profileCommanderSwipeActive = false;
            playerProfileMessage = string.Empty;
        }

        void ShiftPlayerProfileCommanderChoices(int amount)
        {
            // Callers pass ±5. The clamp stops at the last page start, which is 5 for Vanguard and
            // 15 for the others.
            profileCommanderStart = Mathf.Clamp(profileCommanderStart + amount, 0, profileCommanderFaction == 2 ? 5 : 15);
        }

        void DrawPlayerProfileView()
        {
            PlayerProfileData profile = viewedPlayerProfile;
            // Only the own profile gets the edit, delete, army designer and account buttons. Every
            // other profile gets chat and moderation buttons.
            bool ownProfile = profile.PlayerId == playerProfileService?.PlayerId;
            DrawCommanderProfileImage(new Rect(250, 145, 220, 275), profile.CommanderProfileId);
            // A blank display name is shown as a generic commander label.
            GUI.Label(new Rect(500, 140, 300, 40), string.IsNullOrWhiteSpace(profile.DisplayName) ? Localization.T("Kommandant", "Commander") : profile.DisplayName, popupTitleStyle);
            if (profile.ShowFounderBadge)
            {
                DrawFounderBadge(new Rect(790, 144, 32, 32));
            }
            // The alliance is shown as "[Tag] Name", or as a no-alliance text when none is set.
            GUI.Label(new Rect(500, 184, 320, 26), profile.Alliance == null ? Localization.T("Keine Allianz", "No alliance") : "[" + profile.Alliance.Tag + "] " + profile.Alliance.Name, rankingMutedStyle);
            System.Collections.Generic.List<string> titles = ProfilePrestigeTitleLabels();
            if (titles.Count > 0)
            {
                GUI.Label(new Rect(500, 212, 520, 26), string.Join(" · ", titles), rankingHeaderStyle);
            }
            // The moderation state shows only when the account status could be read.
            if (playerProfileAdminStatus != null && (IsViewedPlayerBanned() || playerProfileAdminStatus.IsModerator))
            {
                // A ban takes precedence over the moderator label. .Value is reached only for a
                // ban that is not permanent, which IsViewedPlayerBanned accepts only with a future
                // expiry.
                GUI.Label(
                    new Rect(500, 240, 520, 24),
                    IsViewedPlayerBanned()
                        ? playerProfileAdminStatus.IsPermanentlyBanned
                            ? Localization.T("DAUERHAFT GESPERRT", "PERMANENTLY BANNED")
                            : Localization.T("GESPERRT BIS ", "BANNED UNTIL ") + FormatAwardDate(playerProfileAdminStatus.BanExpiresAtUtc.Value)
                        : "MODERATOR",
                    rankingHeaderStyle);
            }
            GUI.Label(new Rect(500, 280, 300, 22), "BIO", rankingHeaderStyle);
            GUIStyle bioStyle = new GUIStyle(rankingRowStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            GUI.Label(PlayerProfileBioRect, string.IsNullOrWhiteSpace(profile.Bio) ? "—" : profile.Bio, bioStyle);
            // Tags appear with their display names joined by " · ", or as a dash when there are
            // none.
            GUI.Label(new Rect(500, 451, 520, 24), profile.Tags.Count == 0 ? "—" : string.Join(" · ", profile.Tags.Select(PlayerProfileTagLabel)), rankingMutedStyle);
            System.Collections.Generic.List<PlayerAwardData> awards = ProfileAwardsByPriority();
            // At most four of the highest-priority awards fit in the row, 58 units apart.
            for (int index = 0; index < Mathf.Min(4, awards.Count); index++)
            {
                DrawAwardIcon(new Rect(250 + index * 58, 430, 52, 60), awards[index]);
            }
            if (!string.IsNullOrEmpty(playerProfileMessage))
            {
                GUI.Label(new Rect(250, 500, 770, 28), playerProfileMessage, rankingMutedStyle);
            }
            GUI.Button(PlayerHonorsButtonRect, "HALL OF HONORS", difficultyButtonStyle);
            bool oldEnabled = GUI.enabled;
            if (ownProfile)
            {
                GUI.Button(PlayerProfileViewEditRect, Localization.T("BEARBEITEN", "EDIT"), difficultySelectedStyle);
                GUI.Button(PlayerProfileDeleteAccountIconRect, "🗑", buttonStyle);
                // The Army Designer button appears only for players who hold the army colors
                // reward.
                if (HasArmyColorsReward())
                    GUI.Button(PlayerArmyDesignerRect, "ARMY DESIGNER", difficultyButtonStyle);
                // An account that is not linked yet can link superadmin access or switch to an
                // existing account.
                if (!ArcBattleUgsServices.IsUnityPlayerAccountLinked)
                {
                    // The account button is disabled while an account operation is running. It
                    // links superadmin access for superadministrators and signs into an existing
                    // account for everyone else.
                    GUI.enabled = oldEnabled && !playerAccountBusy;
                    GUI.Button(PlayerAccountAccessRect, OwnAccountIsSuperAdministrator ? Localization.T("SUPERADMIN VERKNÜPFEN", "LINK SUPERADMIN") : Localization.T("KONTO ANMELDEN", "SIGN IN ACCOUNT"), difficultyButtonStyle);
                }
            }
            else
            {
                // Messaging is disabled for players not eligible for chat by age.
                GUI.enabled = oldEnabled && ChatAgeEligible;
                GUI.Button(PlayerProfileChatRect, Localization.T("NACHRICHT", "MESSAGE"), difficultyButtonStyle);
                // Each moderation button shows only when the account status grants it.
                GUI.enabled = oldEnabled && !playerProfileAdminBusy;
                if (playerProfileAdminStatus?.CanManageRewards == true)
                    GUI.Button(PlayerProfileRewardsRect, "REWARDS", difficultyButtonStyle);
                if (playerProfileAdminStatus?.CanBan == true)
                    GUI.Button(PlayerProfileBanRect, Localization.T("SPERREN", "BAN"), difficultyButtonStyle);
                if (playerProfileAdminStatus?.CanManageModerator == true)
                    GUI.Button(PlayerProfileModeratorRect, playerProfileAdminStatus.IsModerator ? "MODERATOR −" : "MODERATOR +", difficultyButtonStyle);
                if (playerProfileAdminStatus?.CanDelete == true)
                    GUI.Button(PlayerProfileDeleteRect, Localization.T("LÖSCHEN", "DELETE"), difficultyButtonStyle);
            }
            // Restores GUI.enabled to what it was before the view changed it.
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// True when the admin menu is authorized, or when the admin status loaded for the viewed
        /// profile marks a superadministrator. On the own profile, that status is the player's own.
        /// </summary>
        bool OwnAccountIsSuperAdministrator => adminMenuAuthorized || playerProfileAdminStatus?.IsSuperAdministrator == true;

        /// <summary>
        /// The hall lists every category with a heading 30 high, then its awards in rows of
        /// PlayerHonorsColumns cells; the rects are in the scroll content of the viewport.
        /// </summary>
        System.Collections.Generic.List<(Rect Rect, AwardDefinition Definition)> PlayerHonorsCells(out float contentHeight)
        {
            // The rects are in scroll-content coordinates, and DrawPlayerHonors and
            // UpdatePlayerHonorsPointer both rebuild them each frame.
            var cells = new System.Collections.Generic.List<(Rect, AwardDefinition)>();
            float y = 0f;
            // Enum.GetValues returns the categories sorted by value. Each category reserves its
            // 30-unit heading even when it has no awards.
            foreach (AwardCategory category in System.Enum.GetValues(typeof(AwardCategory)))
            {
                System.Collections.Generic.List<AwardDefinition> definitions = HallAwardDefinitions(category);
                y += 30f;
                for (int index = 0; index < definitions.Count; index++)
                {
                    // Index i goes to column i % PlayerHonorsColumns and row i /
                    // PlayerHonorsColumns. The 10 units cut from each size form the gap between
                    // cells. For example, with 4 columns index 5 is column 1, row 1.
                    cells.Add((new Rect(index % PlayerHonorsColumns * PlayerHonorsCellWidth, y + index / PlayerHonorsColumns * PlayerHonorsCellHeight, PlayerHonorsCellWidth - 10f, PlayerHonorsCellHeight - 10f), definitions[index]));
                }
                // The block grows by whole rows rounded up, so 5 awards in 4 columns take 2 rows.
                y += Mathf.CeilToInt(definitions.Count / (float)PlayerHonorsColumns) * PlayerHonorsCellHeight;
            }
            // The total height sets both the scroll view's content size and the maximum scroll in
            // UpdatePlayerHonorsPointer.
            contentHeight = y;
            return cells;
        }

        void DrawPlayerHonors()
        {
            var cells = PlayerHonorsCells(out float contentHeight);
            // The content is 18 units narrower than the viewport to leave room for the vertical
            // scrollbar, which is always shown.
            playerHonorsScroll = GUI.BeginScrollView(PlayerHonorsViewportRect, playerHonorsScroll, new Rect(0, 0, PlayerHonorsViewportRect.width - 18f, contentHeight), false, true);
            AwardCategory? previousCategory = null;
            foreach (var cell in cells)
            {
                // Cells arrive grouped by category, so a heading is drawn 28 units above the first
                // cell of each new category.
                if (cell.Definition.Category != previousCategory)
                {
                    previousCategory = cell.Definition.Category;
                    GUI.Label(new Rect(0, cell.Rect.y - 28, 500, 24), AwardCategoryName(cell.Definition.Category), rankingHeaderStyle);
                }
                // Unearned awards get a zero-count placeholder, so they are drawn faded with their
                // name.
                DrawAwardIcon(cell.Rect, FindProfileAward(cell.Definition.Id) ?? new PlayerAwardData { AwardId = cell.Definition.Id }, true);
                // While choosing prestige titles, each drafted title is outlined in yellow.
                if (playerPrestigeSelection && playerPrestigeTitleDraft.Contains(cell.Definition.Id))
                {
                    DrawCellOutline(cell.Rect, MenuYellow, 3f);
                }
            }
            GUI.EndScrollView();
            GUIStyle hintStyle = new GUIStyle(rankingMutedStyle) { wordWrap = true };
            // A pending message wins over the hint text. The hint then depends on whether prestige
            // titles are being chosen.
            GUI.Label(
                PlayerHonorsTooltipRect,
                !string.IsNullOrEmpty(playerProfileMessage)
                    ? playerProfileMessage
                    : playerPrestigeSelection
                        ? Localization.T("Wähle bis zu 5 errungene Auszeichnungen als Prestige-Titel.", "Choose up to 5 earned awards as prestige titles.")
                        : Localization.T("Wähle eine Auszeichnung für Details.", "Choose an award for details."),
                hintStyle);
            bool oldEnabled = GUI.enabled;
            GUI.enabled = !playerProfileSaving;
            // Only the own profile can edit prestige titles, and only a player who earned the
            // founder award gets its visibility toggle.
            if (viewedPlayerProfile.PlayerId == playerProfileService?.PlayerId)
            {
                GUI.Button(PlayerPrestigeTitlesRect, playerPrestigeSelection ? Localization.T("TITEL SPEICHERN", "SAVE TITLES") : Localization.T("PRESTIGE-TITEL", "PRESTIGE TITLES"), playerPrestigeSelection ? difficultySelectedStyle : difficultyButtonStyle);
                if (FindProfileAward(PlayerProfileRules.FounderRewardId) != null)
                {
                    GUI.Button(PlayerFounderVisibilityRect, viewedPlayerProfile.ShowFounderBadge ? Localization.T("FOUNDER: SICHTBAR", "FOUNDER: SHOWN") : Localization.T("FOUNDER: VERBORGEN", "FOUNDER: HIDDEN"), difficultyButtonStyle);
                }
            }
            GUI.enabled = oldEnabled;
            GUI.Button(PlayerHonorsBackRect, Localization.T("ZURÜCK", "BACK"), difficultyButtonStyle);
        }

        /// <summary>
        /// The input of the player profile: its dialogs first, topmost first as drawn, then the
        /// honors, the editor or the view.
        /// </summary>
        void UpdatePlayerProfileInput()
        {
            // While any dialog is open, the honors scroll and the commander swipe are ignored.
            // Presses then go to the topmost open dialog.
            bool dialogOpen = playerProfileDiscordConsentOpen || playerRewardsPopupOpen || playerProfileBanDialogOpen || playerProfileDeleteConfirmationOpen || playerAwardDetail != null;
            // The honors handler runs first and may take the pointer, and then nothing else reacts
            // to it this frame.
            if (!dialogOpen && playerHonorsOpen && viewedPlayerProfile != null && UpdatePlayerHonorsPointer())
            {
                return;
            }
            if (!dialogOpen && playerProfileEditing && TryGetPointerRelease(out Vector2 releasePoint) && profileCommanderSwipeActive)
            {
                // A swipe over the commander strip turns the page; a short one is a tap that
                // picks the commander under it.
                profileCommanderSwipeActive = false;
                // A release more than 40 units left of the start turns to the next page, and one
                // more than 40 units right turns back.
                float distance = releasePoint.x - profileCommanderSwipeStart.x;
                if (Mathf.Abs(distance) > 40f)
                {
                    ShiftPlayerProfileCommanderChoices(distance < 0f ? 5 : -5);
                    return;
                }
                // Uses the same visible-cell rule as DrawPlayerProfileEditor, so a release over an
                // empty Vanguard slot picks nothing.
                int visibleCount = profileCommanderFaction == 2 ? Mathf.Min(5, 8 - profileCommanderStart) : 5;
                for (int offset = 0; offset < visibleCount; offset++)
                {
                    if (PlayerProfileCommanderChoiceRect(offset).Contains(releasePoint))
                    {
                        // The picked id is built the same way the editor builds its cell ids.
                        profileCommanderDraft = (profileCommanderFaction == 0 ? "helion-" : profileCommanderFaction == 1 ? "dominion-" : "vanguard-") + (profileCommanderStart + offset + 1);
                        PlayMainMenuUi();
                    }
                }
                return;
            }
            // Everything below reacts only to a fresh press.
            if (!TryGetPointerPress(out Vector2 point))
            {
                return;
            }
            if (playerProfileDiscordConsentOpen)
            {
                if (ConfirmYesRect.Contains(point))
                {
                    // Yes adds the Discord tag only once. Either answer closes the dialog.
                    if (!profileTagsDraft.Contains("discord")) profileTagsDraft.Add("discord");
                    playerProfileDiscordConsentOpen = false;
                }
                else if (ConfirmNoRect.Contains(point))
                {
                    playerProfileDiscordConsentOpen = false;
                }
                return;
            }
            if (playerRewardsPopupOpen)
            {
                // Maps the press to one of the three reward ids, or to null when it hits no reward
                // row.
                string rewardId = PlayerRewardsVanguardRect.Contains(point) ? PlayerProfileRules.VanguardRewardId
                    : PlayerRewardsFounderRect.Contains(point) ? PlayerProfileRules.FounderRewardId
                    : PlayerRewardsArmyColorsRect.Contains(point) ? PlayerProfileRules.ArmyColorsRewardId
                    : null;
                if (rewardId != null)
                {
                    // The reward is granted when the status does not list it yet, and revoked
                    // otherwise.
                    SetViewedPlayerReward(rewardId, playerProfileAdminStatus?.RewardIds?.Contains(rewardId) != true);
                }
                else if (PlayerRewardsCloseRect.Contains(point))
                {
                    playerRewardsPopupOpen = false;
                }
                return;
            }
            if (playerProfileBanDialogOpen)
            {
                // A permanent ban is sent as -1 days; 0 days lifts the ban.
                if (PlayerProfileBanOneDayRect.Contains(point)) SetViewedPlayerBan(1);
                else if (PlayerProfileBanTwoDaysRect.Contains(point)) SetViewedPlayerBan(2);
                else if (PlayerProfileBanThreeDaysRect.Contains(point)) SetViewedPlayerBan(3);
                else if (PlayerProfileBanPermanentRect.Contains(point)) SetViewedPlayerBan(-1);
                else if (PlayerProfileUnbanRect.Contains(point) && IsViewedPlayerBanned()) SetViewedPlayerBan(0);
                else if (PlayerProfileBanCancelRect.Contains(point)) playerProfileBanDialogOpen = false;
                return;
            }
            if (playerProfileDeleteConfirmationOpen)
            {
                // A player deleting their own account gets their own confirm and cancel rects.
                // Deleting another account uses the shared confirm panel.
                if ((playerProfileOwnDeleteConfirmation ? PlayerOwnDeleteConfirmRect : ConfirmYesRect).Contains(point))
                {
                    if (playerProfileOwnDeleteConfirmation) DeleteOwnPlayerAccount();
                    else DeleteViewedPlayerAccount();
                }
                else if ((playerProfileOwnDeleteConfirmation ? PlayerOwnDeleteCancelRect : ConfirmNoRect).Contains(point))
                {
                    playerProfileDeleteConfirmationOpen = false;
                    playerProfileOwnDeleteConfirmation = false;
                }
                return;
            }
            if (playerAwardDetail != null)
            {
                // A press on the close button or anywhere outside the detail panel closes the
                // detail.
                if (PlayerAwardDetailCloseRect.Contains(point) || !new Rect(335, 155, 610, 405).Contains(point))
                {
                    playerAwardDetail = null;
                }
                return;
            }
            // Closing works even while the profile is still loading.
            if (PlayerProfileCloseRect.Contains(point))
            {
                ClosePlayerProfile();
                PlayUi();
                return;
            }
            // The remaining buttons need a loaded profile.
            if (playerProfileLoading || viewedPlayerProfile == null)
            {
                return;
            }
            bool ownProfile = viewedPlayerProfile.PlayerId == playerProfileService?.PlayerId;
            if (playerHonorsOpen)
            {
                // Leaving the hall also ends prestige selection and clears the message.
                if (PlayerHonorsBackRect.Contains(point))
                {
                    playerHonorsOpen = false;
                    playerPrestigeSelection = false;
                    playerProfileMessage = string.Empty;
                }
                else if (ownProfile && !playerProfileSaving && PlayerPrestigeTitlesRect.Contains(point))
                {
                    // The first press starts a selection seeded with the saved titles. The second
                    // press saves the draft.
                    if (playerPrestigeSelection)
                    {
                        SavePrestigeTitles();
                    }
                    else
                    {
                        playerPrestigeSelection = true;
                        playerPrestigeTitleDraft.Clear();
                        playerPrestigeTitleDraft.AddRange(viewedPlayerProfile.SelectedPrestigeTitleIds);
                    }
                }
                else if (ownProfile && !playerProfileSaving && FindProfileAward(PlayerProfileRules.FounderRewardId) != null && PlayerFounderVisibilityRect.Contains(point))
                {
                    // Flips the founder badge visibility and saves it. The button exists only
                    // after the founder award is earned.
                    SaveFounderVisibility(!viewedPlayerProfile.ShowFounderBadge);
                }
                return;
            }
            if (playerProfileEditing)
            {
                UpdatePlayerProfileEditorPress(point);
                return;
            }
            if (PlayerHonorsButtonRect.Contains(point))
            {
                playerHonorsOpen = true;
                playerHonorsScroll = Vector2.zero;
                playerProfileMessage = string.Empty;
            }
            else if (ownProfile)
            {
                // On the own profile, presses open the editor, the army designer (with its
                // reward), the delete confirmation for the own account, or account access when no
                // account is linked.
                if (PlayerProfileViewEditRect.Contains(point)) BeginPlayerProfileEdit();
                else if (HasArmyColorsReward() && PlayerArmyDesignerRect.Contains(point)) OpenArmyDesigner();
                else if (PlayerProfileDeleteAccountIconRect.Contains(point))
                {
                    playerProfileDeleteConfirmationOpen = true;
                    playerProfileOwnDeleteConfirmation = true;
                }
                else if (!playerAccountBusy && !ArcBattleUgsServices.IsUnityPlayerAccountLinked && PlayerAccountAccessRect.Contains(point))
                {
                    if (OwnAccountIsSuperAdministrator) LinkSuperadminAccess();
                    else SignInExistingAccount();
                }
            }
            else if (PlayerProfileChatRect.Contains(point))
            {
                if (ChatAgeEligible)
                {
                    // The chat target is captured from the profile before the profile screen is
                    // closed.
                    var player = new ChatPlayer { PlayerId = viewedPlayerProfile.PlayerId, DisplayName = viewedPlayerProfile.DisplayName };
                    ClosePlayerProfile();
                    OpenChatPopup();
                    OpenPrivateChat(player);
                }
            }
            else if (!playerProfileAdminBusy && playerProfileAdminStatus != null)
            {
                if (playerProfileAdminStatus.CanManageRewards && PlayerProfileRewardsRect.Contains(point)) playerRewardsPopupOpen = true;
                else if (playerProfileAdminStatus.CanBan && PlayerProfileBanRect.Contains(point)) playerProfileBanDialogOpen = true;
                else if (playerProfileAdminStatus.CanManageModerator && PlayerProfileModeratorRect.Contains(point)) SetViewedPlayerModerator(!playerProfileAdminStatus.IsModerator);
                else if (playerProfileAdminStatus.CanDelete && PlayerProfileDeleteRect.Contains(point))
                {
                    playerProfileDeleteConfirmationOpen = true;
                    playerProfileOwnDeleteConfirmation = false;
                }
            }
        }

        void UpdatePlayerProfileEditorPress(Vector2 point)
        {
            bool vanguardAvailable = VanguardCommanderProfilesAvailable();
            float factionButtonWidth = vanguardAvailable ? 160f : 250f;
            // The tab rects mirror DrawPlayerProfileEditor. Index 2 counts only when Vanguard is
            // available, and −1 means no tab was hit.
            int faction = new Rect(500, 130, factionButtonWidth, 36).Contains(point) ? 0
                : new Rect(vanguardAvailable ? 680 : 770, 130, factionButtonWidth, 36).Contains(point) ? 1
                : vanguardAvailable && new Rect(860, 130, factionButtonWidth, 36).Contains(point) ? 2
                : -1;
            if (faction >= 0)
            {
                profileCommanderFaction = faction;
                // A new faction starts on its first page so the page start is valid for its own
                // limit.
                profileCommanderStart = 0;
                PlayMainMenuUi();
            }
            else if (PlayerProfileCommanderPreviousRect.Contains(point))
            {
                ShiftPlayerProfileCommanderChoices(-5);
            }
            else if (PlayerProfileCommanderNextRect.Contains(point))
            {
                ShiftPlayerProfileCommanderChoices(5);
            }
            else if (PlayerProfileCommanderStripRect.Contains(point))
            {
                // A press on the strip only starts a swipe. UpdatePlayerProfileInput decides on
                // release whether it was a page turn or a pick.
                profileCommanderSwipeActive = true;
                profileCommanderSwipeStart = point;
            }
            else if (PlayerProfileBioRect.Contains(point))
            {
                // The focus request is carried out in DrawPlayerProfileEditor, where the text area
                // exists.
                focusPlayerProfileBio = true;
            }
            else if (!playerProfileSaving && PlayerProfileCancelRect.Contains(point))
            {
                // Cancel leaves the drafts as they are. The next BeginPlayerProfileEdit overwrites
                // them.
                playerProfileEditing = false;
                playerProfileMessage = string.Empty;
            }
            else if (!playerProfileSaving && PlayerProfileEditRect.Contains(point))
            {
                SavePlayerProfile();
            }
            else
            {
                for (int index = 0; index < PlayerProfileRules.AllowedTags.Length; index++)
                {
                    string tag = PlayerProfileRules.AllowedTags[index];
                    // A pressed tag is removed if already selected. Otherwise it is added, except
                    // Discord, which is added only through the consent dialog.
                    if (!PlayerProfileTagRect(index).Contains(point)) continue;
                    // Choosing the Discord tag first asks for consent to the online
                    // announcements.
                    if (profileTagsDraft.Contains(tag)) profileTagsDraft.Remove(tag);
                    else if (tag == "discord") playerProfileDiscordConsentOpen = true;
                    else profileTagsDraft.Add(tag);
                    PlayMainMenuUi();
                }
            }
        }

        /// <summary>
        /// Wheel and drag scroll the hall; a mouse press or a touch that did not move picks the
        /// award under it, to show its details or, while choosing prestige titles, to toggle it.
        /// Returns true when the pointer was taken.
        /// </summary>
        bool UpdatePlayerHonorsPointer()
        {
            // The cells and content height are rebuilt the same way as in DrawPlayerHonors, so hit
            // tests match what was drawn.
            var cells = PlayerHonorsCells(out float contentHeight);
            float maximum = Mathf.Max(0f, contentHeight - PlayerHonorsViewportRect.height);
            Vector2? picked = null;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                Vector2 pointer = ScreenToDesign(mouse.position.ReadValue());
                float wheel = mouse.scroll.ReadValue().y;
                // Each wheel event inside the viewport scrolls a fixed 62 units in the wheel's
                // direction.
                if (PlayerHonorsViewportRect.Contains(pointer) && Mathf.Abs(wheel) > 0.01f) playerHonorsScroll.y -= Mathf.Sign(wheel) * 62f;
                // A mouse press inside the viewport both starts a drag and picks at once, so mouse
                // picks happen on press.
                if (mouse.leftButton.wasPressedThisFrame && PlayerHonorsViewportRect.Contains(pointer))
                {
                    playerHonorsScrollDragging = true;
                    playerHonorsScrollLastPointer = pointer;
                    picked = pointer;
                }
                else if (playerHonorsScrollDragging && mouse.leftButton.isPressed)
                {
                    // While the button is held, the content follows the pointer, so moving up by
                    // 20 units scrolls 20 units further down.
                    playerHonorsScroll.y -= pointer.y - playerHonorsScrollLastPointer.y;
                    playerHonorsScrollLastPointer = pointer;
                }
                if (mouse.leftButton.wasReleasedThisFrame) playerHonorsScrollDragging = false;
            }
            var touch = UnityEngine.InputSystem.Touchscreen.current;
            if (touch != null)
            {
                Vector2 pointer = ScreenToDesign(touch.primaryTouch.position.ReadValue());
                if (touch.primaryTouch.press.wasPressedThisFrame && PlayerHonorsViewportRect.Contains(pointer))
                {
                    // A touch is tracked from its start. It counts as a tap only if it never
                    // strayed further than StoryMapDragThreshold from that start.
                    playerHonorsTouchScrolling = true;
                    playerHonorsTouchMoved = false;
                    playerHonorsTouchStart = playerHonorsTouchLastPointer = pointer;
                }
                else if (playerHonorsTouchScrolling && touch.primaryTouch.press.isPressed)
                {
                    playerHonorsScroll.y -= pointer.y - playerHonorsTouchLastPointer.y;
                    playerHonorsTouchLastPointer = pointer;
                    // Once set, the moved flag stays set, so returning to the start point does not
                    // turn a drag back into a tap.
                    playerHonorsTouchMoved |= Vector2.Distance(pointer, playerHonorsTouchStart) > StoryMapDragThreshold;
                }
                if (playerHonorsTouchScrolling && touch.primaryTouch.press.wasReleasedThisFrame)
                {
                    playerHonorsTouchScrolling = false;
                    // Touch picks happen on release, and only for taps that did not move.
                    if (!playerHonorsTouchMoved) picked = pointer;
                }
            }
            // Clamping after both input sources keeps the scroll between 0 and the content height
            // minus the viewport height.
            playerHonorsScroll.y = Mathf.Clamp(playerHonorsScroll.y, 0f, maximum);
            if (picked == null)
            {
                return false;
            }
            // Converts the screen pick to content coordinates. For example a press 100 units below
            // the viewport top with scroll 300 hits content y 400.
            Vector2 local = picked.Value - PlayerHonorsViewportRect.position + playerHonorsScroll;
            foreach (var cell in cells)
            {
                if (!cell.Rect.Contains(local)) continue;
                PlayerAwardData award = FindProfileAward(cell.Definition.Id);
                if (!playerPrestigeSelection)
                {
                    // Outside prestige selection the cell opens its detail, with a zero-count
                    // placeholder for an unearned award.
                    playerAwardDetail = award ?? new PlayerAwardData { AwardId = cell.Definition.Id };
                }
                else if (award != null && !playerPrestigeTitleDraft.Remove(cell.Definition.Id) && playerPrestigeTitleDraft.Count < 5)
                {
                    playerPrestigeTitleDraft.Add(cell.Definition.Id);
                }
                PlayMainMenuUi();
            }
            // Any pick counts as taken, even one between cells, so UpdatePlayerProfileInput does
            // not also treat it as a button press.
            return true;
        }
    }
}
