/*
 * Runs the admin character editor for built-in and custom officer profiles, and routes map-creator
 * input. The editor keeps one list index, with built-in allies at 0–5, built-in enemies at 6–11
 * and custom profiles from 12. It edits a copied draft, and SaveAdminCharacter writes that draft
 * back into characterProfiles and to storage. Decoded portraits are cached in characterPortraits
 * by profile Id, so image import and deletion must drop the cached texture before the next draw
 * decodes it again. A shared caret index and selection anchor, where -1 means no selection, drive
 * the word, paragraph and selection helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.Core;
using Unity.Services.Leaderboards;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        private void SetAdminCharacterStoryCursorFromPoint(Vector2 point)
        {
            // Always hit-tests the Story field, whichever field is active, because this runs only
            // for clicks inside the story text area.
            string value = GetAdminCharacterText(AdminCharacterTextField.Story);
            // The copied style turns off rich text so that caret indices count raw characters,
            // including any tags in the story.
            GUIStyle style = new GUIStyle(storyBodyStyle)
            {
                richText = false,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(8, 8, 8, 8)
            };
            // Moves the design-space point into the text's own coordinates by subtracting the area
            // origin (410, 302) and adding the scroll offset. For example, a point of (500, 350)
            // with a scroll of (0, 120) becomes (90, 168).
            Vector2 contentPoint = new Vector2(
                point.x - 410f + adminCharacterStoryScroll.x,
                point.y - 302f + adminCharacterStoryScroll.y);
            // The hit-test lays the text out 750 wide and 20000 tall with 8-pixel padding, so the
            // index is right only while these values match the drawn area. The clamp keeps the
            // index within 0..Length.
            adminCharacterTextCursor = Mathf.Clamp(
                style.GetCursorStringIndex(new Rect(0f, 0f, 750f, 20000f), new GUIContent(value), contentPoint),
                0,
                value.Length);
            // A click places a caret and drops any selection.
            adminCharacterTextSelectionAnchor = -1;
        }

        private void MoveAdminCharacterCursor(int target, bool selecting)
        {
            // While extending a selection, the anchor is set only on the first move, so later
            // moves change only the caret. For example, with the caret at 5, two selecting moves
            // right give anchor 5 and caret 7.
            if (selecting)
            {
                if (adminCharacterTextSelectionAnchor < 0)
                {
                    adminCharacterTextSelectionAnchor = adminCharacterTextCursor;
                }
            }
            else
            {
                // A move without selecting collapses the selection.
                adminCharacterTextSelectionAnchor = -1;
            }
            // Clamps against the active field's current text, so an out-of-range target from a
            // word or paragraph jump stays valid.
            adminCharacterTextCursor = Mathf.Clamp(
                target, 0, GetAdminCharacterText(adminCharacterTextField).Length);
        }

        /// <summary>
        /// Returns the shortened string but does not store it, so the caller must write it back to
        /// the field. The caret and anchor are already updated when it returns.
        /// </summary>
        private string DeleteAdminCharacterSelection(string value)
        {
            if (!HasTextSelection(adminCharacterTextSelectionAnchor, adminCharacterTextCursor))
            {
                return value;
            }
            // The anchor may sit on either side of the caret. For example, anchor 8 and caret 3
            // remove 5 characters starting at 3, and the caret ends at 3.
            TextSelectionRange(
                adminCharacterTextSelectionAnchor, adminCharacterTextCursor,
                out int start, out int end);
            adminCharacterTextCursor = start;
            adminCharacterTextSelectionAnchor = -1;
            return value.Remove(start, end - start);
        }

        private static bool HasTextSelection(int anchor, int cursor)
        {
            // An anchor of -1 means no selection, and an anchor equal to the caret is an empty
            // selection.
            return anchor >= 0 && anchor != cursor;
        }

        private static void TextSelectionRange(
            int anchor, int cursor, out int start, out int end)
        {
            start = Mathf.Min(anchor, cursor);
            end = Mathf.Max(anchor, cursor);
        }

        private static string SelectedText(
            string value, int anchor, int cursor, bool wholeTextWhenEmpty)
        {
            // With no selection, this returns either the whole text or an empty string, as the
            // caller chooses.
            if (!HasTextSelection(anchor, cursor))
            {
                return wholeTextWhenEmpty ? value : string.Empty;
            }
            TextSelectionRange(anchor, cursor, out int start, out int end);
            // Expects both anchor and caret to lie within the value's length.
            return value.Substring(start, end - start);
        }

        /// <summary>
        /// Moves left over whitespace, then over the word before it, and lands on that word's first
        /// character. For "alpha beta", caret 10 gives 6 and caret 6 gives 0.
        /// </summary>
        private static int PreviousWordBoundary(string value, int cursor)
        {
            int position = Mathf.Clamp(cursor, 0, value.Length);
            while (position > 0 && char.IsWhiteSpace(value[position - 1]))
            {
                position--;
            }
            while (position > 0 && !char.IsWhiteSpace(value[position - 1]))
            {
                position--;
            }
            return position;
        }

        /// <summary>
        /// Moves right over the rest of the current word, then over the whitespace after it, and
        /// lands on the next word's start. For "alpha beta", caret 0 gives 6, and from 6 it gives
        /// 10, the end.
        /// </summary>
        private static int NextWordBoundary(string value, int cursor)
        {
            int position = Mathf.Clamp(cursor, 0, value.Length);
            while (position < value.Length && !char.IsWhiteSpace(value[position]))
            {
                position++;
            }
            while (position < value.Length && char.IsWhiteSpace(value[position]))
            {
                position++;
            }
            return position;
        }

        private static int PreviousParagraphBoundary(string value, int cursor)
        {
            // An empty text, or a caret at the start, always yields 0.
            if (string.IsNullOrEmpty(value) || cursor <= 0)
            {
                return 0;
            }
            // Searches backward from the character before the caret, so a match is a blank-line
            // break that ends at or before cursor - 1.
            int search = Mathf.Clamp(cursor - 1, 0, value.Length - 1);
            int paragraph = value.LastIndexOf("\n\n", search, StringComparison.Ordinal);
            if (paragraph < 0)
            {
                return 0;
            }
            // If the caret already sits just after a break, that break is skipped and the search
            // looks for the one before it. In "ab\n\ncd\n\nef", caret 9 goes to 8, caret 8 goes to
            // 4, and caret 4 goes to 0.
            if (paragraph + 2 == cursor && paragraph > 0)
            {
                paragraph = value.LastIndexOf("\n\n", paragraph - 1, StringComparison.Ordinal);
            }
            // The result is the first character after the break, or 0 when no earlier break
            // exists.
            return paragraph >= 0 ? paragraph + 2 : 0;
        }

        private static int NextParagraphBoundary(string value, int cursor)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            // Searches forward from the caret itself, so a break starting at the caret counts. In
            // "ab\n\ncd\n\nef", caret 4 or 6 goes to 8, and caret 8 goes to the end, 10.
            int paragraph = value.IndexOf(
                "\n\n",
                Mathf.Clamp(cursor, 0, value.Length),
                StringComparison.Ordinal);
            // With no later break, the caret jumps to the end of the text.
            return paragraph >= 0 ? Mathf.Min(value.Length, paragraph + 2) : value.Length;
        }

        private void OpenAdminCharacterEditor(int listIndex)
        {
            adminCharacterEditorOpen = true;
            // The upper bound 11 + custom count is the last valid list index. With two custom
            // profiles, that is 13.
            adminCharacterSelection = Mathf.Clamp(listIndex, 0, Mathf.Max(0, 11 + CustomCharacterCount()));
            // Works on a copy, so edits do not reach characterProfiles until SaveAdminCharacter
            // stores a new copy.
            adminCharacterDraft = CharacterDraftForListIndex(adminCharacterSelection).Copy();
            // Pre-fills the image path box with the stored source path, or with the built-in
            // sprite-sheet path when none is set.
            adminCharacterImagePath = CharacterImageSourcePath(adminCharacterDraft);
            // Resets all text-editing state so that no caret or selection from the previous
            // character stays behind.
            adminCharacterTextField = AdminCharacterTextField.None;
            adminCharacterTextCursor = 0;
            adminCharacterTextSelectionAnchor = -1;
            adminCharacterMessage = string.Empty;
            adminCharacterStoryScroll = Vector2.zero;
        }

        private void CreateAdminCharacter()
        {
            // The "N" format gives a 32-digit hex Id without hyphens. BuiltInIndex -1 marks the
            // profile as custom for every lookup in this editor.
            adminCharacterDraft = new CharacterProfileData
            {
                Id = Guid.NewGuid().ToString("N"),
                BuiltInIndex = -1,
                Name = Localization.T("Neuer Charakter", "New Character"),
                GenderGerman = string.Empty,
                GenderEnglish = string.Empty
            };
            // Points at the index this profile will take once saved, because saving appends it
            // after the existing custom profiles.
            adminCharacterSelection = 12 + CustomCharacterCount();
            adminCharacterImagePath = string.Empty;
            // Focuses the Name field and puts the caret at its end, ready to type over the default
            // name.
            adminCharacterTextField = AdminCharacterTextField.Name;
            adminCharacterTextCursor = adminCharacterDraft.Name.Length;
            adminCharacterTextSelectionAnchor = -1;
            // The new profile exists only as a draft until it is saved.
            adminCharacterMessage = Localization.T("Neues Profil angelegt", "New profile created");
            adminCharacterStoryScroll = Vector2.zero;
        }

        private void SaveAdminCharacter()
        {
            // A blank name blocks saving, and characterProfiles stays unchanged.
            if (adminCharacterDraft == null || string.IsNullOrWhiteSpace(adminCharacterDraft.Name))
            {
                adminCharacterMessage = Localization.T("Bitte einen Namen eingeben", "Please enter a name");
                return;
            }
            // Matches by Id. A built-in character saved for the first time carries a synthetic Id
            // such as "ally:3", finds no match, and is appended. After that,
            // StoredOrDefaultCharacter returns the stored entry instead of the catalog defaults.
            int existing = characterProfiles.FindIndex(item => item.Id == adminCharacterDraft.Id);
            // Stores a separate copy, so further edits to the draft do not change the list entry.
            CharacterProfileData saved = adminCharacterDraft.Copy();
            if (existing >= 0)
            {
                characterProfiles[existing] = saved;
            }
            else
            {
                characterProfiles.Add(saved);
            }
            if (CharacterProfileStorage.SaveAll(characterProfiles, out string error))
            {
                // Takes a fresh copy, so the draft and the stored entry do not share one object.
                adminCharacterDraft = saved.Copy();
                adminCharacterMessage = Localization.T("Charakter gespeichert", "Character saved");
            }
            else
            {
                adminCharacterMessage = Localization.T("Speichern fehlgeschlagen: ", "Save failed: ") + error;
            }
        }

        private void OpenAdminCharacterDeleteConfirmation()
        {
            if (adminCharacterDraft == null)
            {
                return;
            }
            // Built-in characters, with BuiltInIndex of 0 or more, can never be deleted.
            if (adminCharacterDraft.BuiltInIndex >= 0)
            {
                adminCharacterMessage = Localization.T(
                    "Systemfiguren können nicht gelöscht werden",
                    "System characters cannot be deleted");
                return;
            }
            // Removes text focus while the confirmation is showing.
            adminCharacterTextField = AdminCharacterTextField.None;
            adminCharacterDeleteConfirmationOpen = true;
        }

        private void DeleteAdminCharacter()
        {
            // Repeats the built-in check, so this path can never remove a built-in character.
            if (adminCharacterDraft == null || adminCharacterDraft.BuiltInIndex >= 0)
            {
                adminCharacterDeleteConfirmationOpen = false;
                return;
            }
            // Keeps the name before OpenAdminCharacterEditor below replaces the draft.
            string deletedName = adminCharacterDraft.Name;
            // The match also requires BuiltInIndex < 0, so a stored override of a built-in
            // character can never be removed here.
            int existing = characterProfiles.FindIndex(item => item.Id == adminCharacterDraft.Id && item.BuiltInIndex < 0);
            if (existing >= 0)
            {
                // Writes a trimmed copy first and removes the entry from memory only after that
                // write succeeds. If the write fails, memory and storage both keep the profile.
                List<CharacterProfileData> updatedProfiles = new List<CharacterProfileData>(characterProfiles);
                updatedProfiles.RemoveAt(existing);
                if (!CharacterProfileStorage.SaveAll(updatedProfiles, out string error))
                {
                    adminCharacterDeleteConfirmationOpen = false;
                    adminCharacterMessage =
                        Localization.T("Löschen fehlgeschlagen: ", "Delete failed: ") + error;
                    return;
                }
                // A draft that was never saved finds no entry, and it only closes the dialog and
                // reopens the editor.
                characterProfiles.RemoveAt(existing);
            }
            // Destroys the cached portrait texture and drops its entry, so a later profile cannot
            // get a stale image under the same Id.
            if (!string.IsNullOrEmpty(adminCharacterDraft.Id)
                && characterPortraits.TryGetValue(adminCharacterDraft.Id, out Texture2D portrait))
            {
                Destroy(portrait);
                characterPortraits.Remove(adminCharacterDraft.Id);
            }
            adminCharacterDeleteConfirmationOpen = false;
            // Clamps against the reduced custom count. For example, deleting the last of three
            // custom profiles at index 14 leaves two, and the editor reopens at 13, the previous
            // custom profile.
            int selection = Mathf.Clamp(adminCharacterSelection, 0, 11 + CustomCharacterCount());
            OpenAdminCharacterEditor(selection);
            // Set after OpenAdminCharacterEditor because that call clears the message.
            adminCharacterMessage = Localization.T(deletedName + " gelöscht", deletedName + " deleted");
        }

        private void ImportAdminCharacterImage()
        {
            if (adminCharacterDraft == null)
            {
                return;
            }
            string builtInPath = BuiltInCharacterImagePath(adminCharacterDraft);
            // Trims spaces and surrounding quotes, so a path pasted in quotes still compares
            // equal.
            string typedPath = (adminCharacterImagePath ?? string.Empty).Trim().Trim('"');
            // Entering the built-in sheet path, in any letter case, records only that path and
            // imports nothing. ImageBase64 stays unchanged.
            if (!string.IsNullOrEmpty(builtInPath)
                && string.Equals(typedPath, builtInPath, StringComparison.OrdinalIgnoreCase))
            {
                adminCharacterDraft.ImageSourcePath = builtInPath;
                adminCharacterMessage = Localization.T(
                    "Integriertes Charakterbild wird verwendet",
                    "Built-in character image is in use");
                return;
            }
            if (!CharacterProfileStorage.TryImportImage(
                    adminCharacterImagePath, out string encoded, out string error))
            {
                adminCharacterMessage = Localization.T("Bild konnte nicht geladen werden: ", "Image could not be loaded: ") + error;
                return;
            }
            // The encoded image lives only in the draft until SaveAdminCharacter stores it.
            adminCharacterDraft.ImageBase64 = encoded;
            adminCharacterDraft.ImageSourcePath = typedPath;
            // The draft shares its Id with the stored profile, so the old cached texture has to go
            // before CharacterPortrait will decode the new data.
            if (!string.IsNullOrEmpty(adminCharacterDraft.Id)
                && characterPortraits.TryGetValue(adminCharacterDraft.Id, out Texture2D cached))
            {
                Destroy(cached);
                characterPortraits.Remove(adminCharacterDraft.Id);
            }
            adminCharacterMessage = Localization.T("Bild geladen · noch speichern", "Image loaded · save pending");
        }

        private static string CharacterImageSourcePath(CharacterProfileData character)
        {
            if (character == null)
            {
                return string.Empty;
            }
            // Falls back to the built-in sheet path when no source path is set, and that path is
            // empty for custom profiles.
            return string.IsNullOrWhiteSpace(character.ImageSourcePath)
                ? BuiltInCharacterImagePath(character)
                : character.ImageSourcePath;
        }

        private static string BuiltInCharacterImagePath(CharacterProfileData character)
        {
            if (character == null || character.BuiltInIndex < 0)
            {
                return string.Empty;
            }
            string file;
            // Enemies pick a sheet by the catalog's gender. Allies 0–2 use the male sheet and
            // allies 3–5 the female sheet, the same split DrawAdminCharacterPortrait uses.
            if (character.IsEnemy)
            {
                file = StoryEnemyCatalog.IsMale(character.BuiltInIndex)
                    ? "enemy-male-concepts.png" : "enemy-female-concepts.png";
            }
            else
            {
                file = character.BuiltInIndex < 3
                    ? "commander-male-concepts.png" : "commander-female-concepts.png";
            }
            // Builds an absolute path under the project's data folder.
            return Path.Combine(Application.dataPath, "Resources", "StoryMode", file);
        }

        private void DrawAdminCharacterPortrait(Rect bounds, CharacterProfileData character)
        {
            // A custom image in ImageBase64 always wins over the built-in sprite sheet.
            Texture2D customPortrait = CharacterPortrait(character);
            if (customPortrait != null)
            {
                // ScaleToFit keeps the image's aspect ratio inside the bounds, and the last
                // argument enables alpha blending.
                GUI.DrawTexture(bounds, customPortrait, ScaleMode.ScaleToFit, true);
                return;
            }
            // Custom profiles without an image draw nothing.
            if (character == null || character.BuiltInIndex < 0)
            {
                return;
            }
            Texture2D source = character.IsEnemy
                ? (StoryEnemyCatalog.IsMale(character.BuiltInIndex) ? enemyMaleConcepts : enemyFemaleConcepts)
                : (character.BuiltInIndex < 3 ? commanderMaleConcepts : commanderFemaleConcepts);
            if (source == null)
            {
                return;
            }
            // Each sheet holds three portraits side by side, and index % 3 picks a third. For
            // example, ally 4 uses the female sheet with x = 1/3 and width 1/3, which is the
            // middle portrait.
            Rect coords = new Rect(character.BuiltInIndex % 3 / 3f, 0f, 1f / 3f, 1f);
            GUI.DrawTextureWithTexCoords(bounds, source, coords, true);
        }

        private int CustomCharacterCount()
        {
            // Counts custom allies and enemies together, because the editor list puts both after
            // index 11.
            return characterProfiles.FindAll(item => item.BuiltInIndex < 0).Count;
        }

        private CharacterProfileData CharacterDraftForListIndex(int listIndex)
        {
            if (listIndex < 6)
            {
                // List indices 0–5 are allies and 6–11 are enemies, with index 6 being enemy 0.
                return StoredOrDefaultCharacter(false, listIndex);
            }
            if (listIndex < 12)
            {
                return StoredOrDefaultCharacter(true, listIndex - 6);
            }
            List<CharacterProfileData> custom = characterProfiles.FindAll(item => item.BuiltInIndex < 0);
            // Out-of-range indices are clamped to the last custom profile. For example, index 20
            // with three custom profiles gives custom[2].
            int index = Mathf.Clamp(listIndex - 12, 0, Mathf.Max(0, custom.Count - 1));
            // With no custom profiles, this returns a new fallback profile with a fresh Guid on
            // every call.
            return custom.Count > 0 ? custom[index] : NewFallbackCharacter();
        }

        private CharacterProfileData StoredOrDefaultCharacter(bool enemy, int index)
        {
            // A stored override matched by side and built-in index replaces the catalog defaults.
            CharacterProfileData stored = characterProfiles.Find(
                item => item.BuiltInIndex == index && item.IsEnemy == enemy);
            if (stored != null)
            {
                return stored;
            }
            // Enemy text comes from StoryEnemyCatalog, and ally text comes from the commander bio
            // arrays indexed 0–5.
            string germanProfile = enemy
                ? StoryEnemyCatalog.Profile(index, GameLanguage.German) : GermanCommanderBios[index];
            string englishProfile = enemy
                ? StoryEnemyCatalog.Profile(index, GameLanguage.English) : EnglishCommanderBios[index];
            return new CharacterProfileData
            {
                Id = (enemy ? "enemy:" : "ally:") + index,
                IsEnemy = enemy,
                BuiltInIndex = index,
                Name = enemy ? StoryEnemyCatalog.Name(index) : StoryCommanderNames[index],
                GenderGerman = enemy
                    ? (StoryEnemyCatalog.IsMale(index) ? "männlich" : "weiblich")
                    : (index < 3 ? "männlich" : "weiblich"),
                GenderEnglish = enemy
                    ? (StoryEnemyCatalog.IsMale(index) ? "male" : "female")
                    : (index < 3 ? "male" : "female"),
                SpecialtyGerman = ExtractProfileField(germanProfile, "<b>Spezialgebiet:</b> "),
                SpecialtyEnglish = ExtractProfileField(englishProfile, "<b>Specialty:</b> "),
                StoryGerman = ExtractProfileStory(germanProfile, "<b>Spezialgebiet:</b> "),
                StoryEnglish = ExtractProfileStory(englishProfile, "<b>Specialty:</b> ")
            };
        }

        private static CharacterProfileData NewFallbackCharacter()
        {
            return new CharacterProfileData
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "New Character",
                BuiltInIndex = -1
            };
        }

        private static string ExtractProfileField(string profile, string marker)
        {
            // Returns the rest of the marker's line. For "<b>Specialty:</b> Recon\n\nText", this
            // is "Recon", and a missing marker gives an empty string.
            int start = profile.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }
            start += marker.Length;
            int end = profile.IndexOf('\n', start);
            return end >= 0 ? profile.Substring(start, end - start) : profile.Substring(start);
        }

        private static string ExtractProfileStory(string profile, string specialtyMarker)
        {
            // Without the marker, the whole profile is treated as the story.
            int specialtyIndex = profile.IndexOf(specialtyMarker, StringComparison.Ordinal);
            if (specialtyIndex < 0)
            {
                return profile;
            }
            // The story starts after the first blank line following the marker, so the example
            // above yields "Text". A bio with no blank line there has no story.
            int firstBreak = profile.IndexOf("\n\n", specialtyIndex, StringComparison.Ordinal);
            return firstBreak >= 0 ? profile.Substring(firstBreak + 2) : string.Empty;
        }

        private CharacterProfileData CharacterAt(bool enemy, int index)
        {
            // Indices are per side here: 0–5 are built-in, and 6 and above are that side's custom
            // profiles in list order.
            if (index < 6)
            {
                return StoredOrDefaultCharacter(enemy, index);
            }
            List<CharacterProfileData> custom = characterProfiles.FindAll(
                item => item.BuiltInIndex < 0 && item.IsEnemy == enemy);
            int customIndex = index - 6;
            // Indices past the last custom profile return null, and callers check for that.
            return customIndex >= 0 && customIndex < custom.Count ? custom[customIndex] : null;
        }

        private int CharacterCount(bool enemy)
        {
            // Always counts the six built-ins plus that side's custom profiles, so valid indices
            // run from 0 to the count minus 1.
            return 6 + characterProfiles.FindAll(
                item => item.BuiltInIndex < 0 && item.IsEnemy == enemy).Count;
        }

        private string CharacterName(bool enemy, int index)
        {
            CharacterProfileData character = CharacterAt(enemy, index);
            return character != null ? character.Name : string.Empty;
        }

        private string CharacterProfile(bool enemy, int index, GameLanguage language)
        {
            CharacterProfileData character = CharacterAt(enemy, index);
            if (character == null)
            {
                return string.Empty;
            }
            string genderValue = language == GameLanguage.German
                ? character.GenderGerman : character.GenderEnglish;
            string specialty = language == GameLanguage.German
                ? character.SpecialtyGerman : character.SpecialtyEnglish;
            string story = language == GameLanguage.German
                ? character.StoryGerman : character.StoryEnglish;
            string genderLabel = language == GameLanguage.German ? "Geschlecht" : "Gender";
            string specialtyLabel = language == GameLanguage.German ? "Spezialgebiet" : "Specialty";
            string combatProfile = BuiltInOfficerCombatProfile(enemy, index, language);
            // Writes the same "<b>Label:</b> " markers and blank-line layout that
            // ExtractProfileField and ExtractProfileStory parse, so the text can be split up
            // again.
            return "<size=28><b>" + character.Name + "</b></size>\n\n"
                + "<b>" + genderLabel + ":</b> " + genderValue + "\n"
                + "<b>" + specialtyLabel + ":</b> " + specialty + "\n\n"
                + story
                + combatProfile;
        }

        /// <summary>Arena briefings always add these six fixed playable abilities for built-in officers. Custom officers retain their own text.</summary>
        private static string BuiltInOfficerCombatProfile(bool enemy, int index, GameLanguage language)
        {
            // Custom indices, 6 and above, and negative indices return no text. Only indices 0–5
            // reach the six-entry arrays below.
            if (index < 0 || index >= 6)
            {
                return string.Empty;
            }
            bool german = language == GameLanguage.German;
            string[] germanBonus = enemy
                ? new[]
                {
                    "Übernimmt oder zerstört komplette Gate-Verbindungen im Radius 5. Konvertiert gewöhnliche Allianz-Einheiten: 50 % bis 3 Felder, 25 % bis 5, 10 % bis 9; 3 Runden Abklingzeit. Offiziere und HQ sind immun.",
                    "Blitzkrieg: sofort auf ein freies, nicht im Wasser liegendes Feld bis 5 Felder entfernt; 5 Runden Abklingzeit. ATK 6, HP 9.",
                    "Jeder Angriff feuert zwei Salven, während der Gegner nur einmal zurückschießt; einmal pro Mission fordert er 3 gewöhnliche Artillerien auf freien Feldern im Radius 2 an.",
                    "Einmal pro Mission friert sie alle aktuellen Allianz-Einheiten für 2 Runden ein und beschwört einmalig 4 kampflose Ghost-Täuschkörper.",
                    "Fighter: MOV 10 ohne Weg- oder Geländekosten, Soldaten-ATK, 50 % Ausweichen. Andere Dominion-Einheiten im Radius 5 erhalten für einen Zug +1 ATK.",
                    "Übernimmt statt Bewegung oder Angriff ein Allianz-Asset: 25 % bis Radius 5, 15 % bei Radius 6–10. Offiziere und HQ sind immun."
                }
                : new[]
                {
                    "Transportiert bis zu 4 Bodeneinheiten.",
                    "Manueller Luftschlag auf ein gegnerisches Ziel: 1–3 Schaden, alle 3 Runden, höchstens 3-mal pro Level.",
                    "Breschenbefehl: Markiert eine verbündete Bodeneinheit im Radius 2. Ihr nächster Angriff erhält +1 ATK und ignoriert Deckung sowie den Verteidigungsbonus des Zielgeländes; 4 Runden Abklingzeit.",
                    "Setzt 4 Infanteristen auf freien Feldern im Radius 2 ab, zieht sich danach zurück und kehrt nach 3 Runden mit neuer Infanterie wieder ein.",
                    "Platziert ein Allianz-Gate-Paar mit frei wählbarem Ziel; ein bestehendes Paar kann wieder abgebaut werden.",
                    "Tarnt sich bis zu 5 Runden; ein Angriff aus Tarnung erlaubt Rückzug bis 3 Felder. Drohnenangriff im Radius 5: −1 DEF für 3 Runden, 5 Runden Abklingzeit."
                };
            string[] germanArena = enemy
                ? new[]
                {
                    "Alle 6 Sekunden wird der nächste abgegebene Schuss zu einem großen Arc-Netz-Projektil (1,65× Darstellung); die aktuelle Logik verändert dabei weder Schaden noch Trefferprüfung.",
                    "Alle 6 Sekunden wird der nächste abgegebene Schuss zum Sturmkeil: 1,45× groß, 32 % langsamer und schiebt das getroffene Ziel bis zu 88 Arena-Pixel zurück.",
                    "Jede Schussaktion feuert zwei Projektile, verbraucht aber nur eine Munition.",
                    "Alle 6 Sekunden feuert sie drei Signalgeschosse; nur eines ist echt, zwei sind harmlose Phantome. Ein aktiver Brett-Freeze blockiert in der Arena Bewegung und Feuer.",
                    "Schaden entspricht dem einer Soldateneinheit; jeder Treffer gegen sie hat 50 % Ausweichchance. Ein aktiver Brett-Angriffsbuff wird in die Arena übernommen.",
                    "Alle 6 Sekunden wird der nächste Schuss zum Übernahmeimpuls: Er kann ein nahes gegnerisches Projektil wenden und für Mara übernehmen."
                }
                : new[]
                {
                    "Normale Schüsse wechseln zwischen zwei Rohren. Alle 6 Sekunden wird der nächste Schuss zum größeren, 18 % langsameren zielsuchenden Interceptor.",
                    "Nach 6 Sekunden erhält er 2 Reserve-Schüsse, die erst nach der normalen Munition verwendet werden.",
                    "Alle 6 Sekunden wird der nächste Schuss zum Breacher: Er durchschlägt ein Hindernis, fügt ihm 6 Schaden zu und fliegt mit 60 % Wirkung weiter.",
                    "Ab Sekunde 3 aktiviert sie für 5 Sekunden bis zu 3 Feuerlinien-Salven: Jeder Schuss erhält zwei Infanterie-Supportschüsse mit je 30 % Schaden; Zyklus alle 10 Sekunden.",
                    "Ab Sekunde 6 erscheint alle 10 Sekunden ein Gate für 3 Sekunden. Durchqueren teleportiert sie hinter den Gegner; währenddessen ist sie unverwundbar, danach folgt ein Überraschungsschuss.",
                    "Nach 6 Sekunden werden zwei zerstörbare Drohnen eingesetzt. Sie feuern abwechselnd alle 0,7 Sekunden mit 20 % Schaden."
                };
            string[] englishBonus = enemy
                ? new[]
                {
                    "Captures or destroys complete gate connections within radius 5. Converts regular Alliance units: 50% within 3 tiles, 25% within 5, 10% within 9; 3-round cooldown. Officers and HQ are immune.",
                    "Blitzkrieg: immediately move to a free, non-water tile up to 5 tiles away; 5-round cooldown. ATK 6, HP 9.",
                    "Every attack fires two salvos while the opponent returns fire only once; once per mission, calls in 3 regular artillery units on free tiles within radius 2.",
                    "Once per mission, freezes all current Alliance units for 2 rounds and once summons 4 non-combat ghost decoys.",
                    "Fighter: MOV 10 ignoring paths and terrain, soldier-level ATK, 50% evasion. Other Dominion units within radius 5 gain +1 ATK for one turn.",
                    "Takes over an Alliance asset instead of moving or attacking: 25% within radius 5, 15% at radius 6–10. Officers and HQ are immune."
                }
                : new[]
                {
                    "Carries up to 4 ground units.",
                    "Manual air strike against an enemy target: 1–3 damage, every 3 rounds, at most 3 times per level.",
                    "Breaching Order: Marks an allied ground unit within radius 2. Its next attack gains +1 ATK and ignores cover and the target terrain's defence bonus; 4-round cooldown.",
                    "Deploys 4 infantry units on free tiles within radius 2, then withdraws and returns after 3 rounds with fresh infantry.",
                    "Places an Alliance gate pair with a freely chosen destination; an existing pair can be removed.",
                    "Hides for up to 5 rounds; an attack while hidden allows a retreat of up to 3 tiles. Drone strike within radius 5: −1 DEF for 3 rounds, 5-round cooldown."
                };
            string[] englishArena = enemy
                ? new[]
                {
                    "Every 6 seconds, the next fired shot becomes a large Arc-net projectile (1.65× visual size); the current logic changes neither damage nor hit detection.",
                    "Every 6 seconds, the next fired shot becomes a Sturmkeil: 1.45× larger, 32% slower, and pushes a hit target up to 88 arena pixels back.",
                    "Each firing action launches two projectiles while consuming only one ammunition.",
                    "Every 6 seconds, fires three signal shots; only one is real and two are harmless phantoms. An active board freeze blocks movement and firing in the arena.",
                    "Damage equals a soldier unit's damage; every hit against her has a 50% evasion chance. An active board attack buff carries into the arena.",
                    "Every 6 seconds, the next shot becomes a takeover pulse: it can reverse and seize a nearby enemy projectile for Mara."
                }
                : new[]
                {
                    "Normal shots alternate between two barrels. Every 6 seconds, the next shot becomes a larger, 18% slower homing interceptor.",
                    "After 6 seconds, gains 2 reserve shots which are used only after regular ammunition.",
                    "Every 6 seconds, the next shot becomes a Breacher: it pierces one obstacle, deals it 6 damage, and continues at 60% effect.",
                    "From second 3, activates up to 3 fire-line salvos for 5 seconds: each shot gains two infantry support shots at 30% damage each; repeats every 10 seconds.",
                    "From second 6, a gate appears every 10 seconds for 3 seconds. Passing through teleports her behind the opponent; she is invulnerable during it and then gains a surprise shot.",
                    "After 6 seconds, deploys two destructible drones. They fire alternately every 0.7 seconds at 20% damage."
                };
            // The German and English arrays must stay in the same slot order.
            string gameplay = german ? germanBonus[index] : englishBonus[index];
            string arena = german ? germanArena[index] : englishArena[index];
            // Both sections start with a blank line so they sit apart from the story. Only the
            // arena heading is translated, and the BONUS heading is the same in both languages.
            return german
                ? "\n\n<b>BONUS:</b> " + gameplay + "\n\n<b>ARENAKAMPF:</b> " + arena
                : "\n\n<b>BONUS:</b> " + gameplay + "\n\n<b>ARENA COMBAT:</b> " + arena;
        }

        private Texture2D CharacterPortrait(CharacterProfileData character)
        {
            // Built-in characters without custom data return null, so the caller draws from the
            // sprite sheet instead.
            if (character == null || string.IsNullOrEmpty(character.ImageBase64))
            {
                return null;
            }
            // Decoded textures are reused by Id. The draft and its stored profile share one Id, so
            // both get the same texture.
            if (!string.IsNullOrEmpty(character.Id)
                && characterPortraits.TryGetValue(character.Id, out Texture2D cached))
            {
                return cached;
            }
            try
            {
                // The 2×2 size is a placeholder, and LoadImage resizes the texture to the decoded
                // image.
                Texture2D texture = new Texture2D(2, 2);
                if (!texture.LoadImage(Convert.FromBase64String(character.ImageBase64)))
                {
                    // A texture whose decode failed is destroyed and not cached.
                    Destroy(texture);
                    return null;
                }
                // Point filtering draws pixels without smoothing when the portrait is scaled.
                texture.filterMode = FilterMode.Point;
                // Profiles without an Id are decoded again on every call because they are never
                // cached.
                if (!string.IsNullOrEmpty(character.Id))
                {
                    characterPortraits[character.Id] = texture;
                }
                return texture;
            }
            catch
            {
                return null;
            }
        }

        private void UpdateMapCreatorInput()
        {
            UpdateCreatorKeyboard();
            // A pointer release ends the paint stroke even while a popup is open. Resetting the
            // last painted cell lets the next stroke paint the same cell again.
            if (TryGetPointerRelease(out Vector2 ignored))
            {
                mapCreatorPainting = false;
                mapCreatorLastPaintedCell = -1;
            }
            // While any creator popup is open, only that popup receives clicks, so nothing behind
            // it is painted or pressed.
            if (creatorLibraryOpen || creatorCharacterLibraryOpen || creatorTextEditorOpen
                || creatorStoryEditorOpen || creatorSaveConfirmationOpen || creatorDeleteConfirmationOpen
                || creatorSpecialSettingsOpen || creatorOfficerSettingsOpen
                || creatorOfficerLibraryOpen || creatorObjectiveSummaryOpen)
            {
                if (TryGetPointerPress(out Vector2 popupPoint))
                {
                    UpdateCreatorPopupInput(popupPoint);
                }
                return;
            }
            // R rotates the selected tile only on the Map tab and only when no text field has
            // focus, so typing an "r" does not rotate.
            if (mapCreatorTab == MapCreatorTab.Map
                && creatorTextField == CreatorTextField.None
                && Keyboard.current?.rKey.wasPressedThisFrame == true)
            {
                RotateSelectedCreatorTile();
                return;
            }
            Mouse mouse = Mouse.current;
            // The latch allows one erase per right-button press. The button has to be released
            // before the next cell can be erased.
            if (mouse?.rightButton.isPressed != true)
            {
                mapCreatorRightEraseLatch = false;
            }
            if (mapCreatorTab == MapCreatorTab.Map && mouse?.rightButton.isPressed == true
                && !mapCreatorRightEraseLatch)
            {
                mapCreatorRightEraseLatch = true;
                Vector2 erasePoint = ScreenToDesign(mouse.position.ReadValue());
                if (TryGetMapCreatorCell(erasePoint, out int eraseRow, out int eraseColumn))
                {
                    EraseMapCreatorCell(eraseRow, eraseColumn);
                    return;
                }
            }
            // Viewport handling, such as panning or zooming, takes the frame when it reports that
            // it used the input.
            if (mapCreatorTab == MapCreatorTab.Map && UpdateMapCreatorViewportInput())
            {
                return;
            }
            // While a stroke is active, the held pointer keeps painting and skips button
            // hit-testing.
            if (mapCreatorTab == MapCreatorTab.Map && mapCreatorPainting
                && TryGetHeldPointer(out Vector2 heldPoint))
            {
                PaintMapCreatorCellAt(heldPoint, false);
                return;
            }
            if (!TryGetPointerPress(out Vector2 point))
            {
                return;
            }
            // A press on a grid cell starts a stroke, which continues in later frames through the
            // held-pointer branch until release.
            if (mapCreatorTab == MapCreatorTab.Map
                && TryGetMapCreatorCell(point, out _, out _))
            {
                mapCreatorPainting = true;
                PaintMapCreatorCellAt(point, true);
                return;
            }
            // Button areas are fixed rectangles in design coordinates and are tested in order, so
            // only the first match acts.
            if (new Rect(828f, 78f, 132f, 32f).Contains(point))
            {
                // Switching tabs also closes the terrain dropdown and removes text-field focus.
                mapCreatorTab = MapCreatorTab.Map;
                mapCreatorTerrainDropdown = TerrainDropdownGroup.None;
                creatorTextField = CreatorTextField.None;
            }
            else if (new Rect(970f, 78f, 132f, 32f).Contains(point))
            {
                mapCreatorTab = MapCreatorTab.Mission;
                mapCreatorTerrainDropdown = TerrainDropdownGroup.None;
                creatorTextField = CreatorTextField.None;
            }
            else if (new Rect(1112f, 78f, 138f, 32f).Contains(point))
            {
                mapCreatorTab = MapCreatorTab.Story;
                mapCreatorTerrainDropdown = TerrainDropdownGroup.None;
                creatorTextField = CreatorTextField.None;
            }
            else if (new Rect(920f, 120f, 330f, 32f).Contains(point)) OpenCreatorTextEditor(CreatorTextField.Name);
            else if (new Rect(828f, 592f, 132f, 38f).Contains(point)) SaveCreatorMap();
            else if (new Rect(970f, 592f, 132f, 38f).Contains(point)) OpenCreatorLibrary();
            else if (new Rect(1112f, 592f, 138f, 38f).Contains(point)) TestCreatorMap();
            else if (new Rect(828f, 640f, 132f, 38f).Contains(point)) OpenConfirmation(ConfirmationAction.ExitCreator, true);
            else if (mapCreatorTab == MapCreatorTab.Map) UpdateMapCreatorMapTabInput(point);
            else if (mapCreatorTab == MapCreatorTab.Mission) UpdateMapCreatorMissionTabInput(point);
            else UpdateMapCreatorStoryTabInput(point);
        }
    }
}
