/*
 * Implements the admin character editor screen and a standalone story text box using Unity's
 * immediate-mode GUI and Input System keyboard polling. The draw methods paint fixed design-space
 * rectangles every frame and ignore button results. UpdateAdminCharacterEditorInput repeats the
 * same rectangles to hit-test pointer presses, so both sides must change together. Typed
 * characters arrive through the OnAdmin…TextInput handlers, while per-frame keyboard polling
 * handles shortcuts, cursor movement and deletion. Both text paths share one model: a text, a
 * cursor index and a selection anchor. Typing or pasting first replaces the selection and is then
 * cut to a length limit.
 */
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Handles one typed character for the story box. Control characters and input with Ctrl
        /// held are ignored, so shortcuts handled in UpdateAdminStoryKeyboard don't also insert
        /// letters. Any selection is replaced first, and the character is dropped once the
        /// remaining text has 16000 characters.
        /// </summary>
        void OnAdminStoryTextInput(char character)
        {
            if (char.IsControl(character) || !adminStoryTextFocused) return;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)) return;
            string text = DeleteAdminStorySelection(GetAdminStoryText());
            if (text.Length >= 16000) return;
            // The cursor is clamped against the text after the selection was removed, since it may
            // now point past the end. The post-increment leaves it right after the inserted
            // character.
            adminStoryTextCursor = Mathf.Clamp(adminStoryTextCursor, 0, text.Length);
            SetAdminStoryText(text.Insert(adminStoryTextCursor++, character.ToString()));
        }
        /// <summary>
        /// Polls the keyboard once per frame while the story box is focused. Clipboard shortcuts
        /// return at once, so they never combine with movement or editing in the same frame. The
        /// other keys are applied one after another in the order written.
        /// </summary>
        void UpdateAdminStoryKeyboard()
        {
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k == null || !adminStoryTextFocused) return;
            string t = GetAdminStoryText(); bool ctrl = k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed; bool extend = k.shiftKey.isPressed;
            // Select all puts the anchor at 0 and the cursor at the end, so the selection covers
            // the whole text.
            if (ctrl && k.aKey.wasPressedThisFrame) { adminStoryTextSelectionAnchor = 0; adminStoryTextCursor = t.Length; return; }
            if (ctrl && k.cKey.wasPressedThisFrame) { GUIUtility.systemCopyBuffer = SelectedText(t, adminStoryTextSelectionAnchor, adminStoryTextCursor, false); return; }
            if (ctrl && k.xKey.wasPressedThisFrame) { GUIUtility.systemCopyBuffer = SelectedText(t, adminStoryTextSelectionAnchor, adminStoryTextCursor, false); SetAdminStoryText(DeleteAdminStorySelection(t)); return; }
            if (ctrl && k.vKey.wasPressedThisFrame)
            {
                // Paste replaces the selection, then is cut to the space left under 16000. Max(0,
                // room) keeps Substring valid when the text is already at or past the limit;
                // nothing is inserted then. Example: 15990 characters and a 25-character clipboard
                // give room 10, so only the first 10 are inserted.
                string paste = GUIUtility.systemCopyBuffer ?? string.Empty; t = DeleteAdminStorySelection(t);
                int room = 16000 - t.Length; if (paste.Length > room) paste = paste.Substring(0, Mathf.Max(0, room));
                adminStoryTextCursor = Mathf.Clamp(adminStoryTextCursor, 0, t.Length); SetAdminStoryText(t.Insert(adminStoryTextCursor, paste)); adminStoryTextCursor += paste.Length; return;
            }
            // Plain arrows pass the cursor plus or minus one to MoveAdminStoryCursor. Ctrl jumps
            // by word, Ctrl+Up/Down by paragraph, and Shift is passed on as extend.
            if (k.leftArrowKey.wasPressedThisFrame) MoveAdminStoryCursor(ctrl ? PreviousWordBoundary(t, adminStoryTextCursor) : adminStoryTextCursor - 1, extend);
            if (k.rightArrowKey.wasPressedThisFrame) MoveAdminStoryCursor(ctrl ? NextWordBoundary(t, adminStoryTextCursor) : adminStoryTextCursor + 1, extend);
            if (ctrl && k.upArrowKey.wasPressedThisFrame) MoveAdminStoryCursor(PreviousParagraphBoundary(t, adminStoryTextCursor), extend);
            if (ctrl && k.downArrowKey.wasPressedThisFrame) MoveAdminStoryCursor(NextParagraphBoundary(t, adminStoryTextCursor), extend);
            if (k.homeKey.wasPressedThisFrame) MoveAdminStoryCursor(0, extend);
            if (k.endKey.wasPressedThisFrame) MoveAdminStoryCursor(t.Length, extend);
            // A selection takes priority: Backspace or Delete then removes only the selected
            // range. Otherwise Backspace removes the character before the cursor and steps back,
            // and Delete removes the one after it.
            if ((k.backspaceKey.wasPressedThisFrame || k.deleteKey.wasPressedThisFrame) && HasTextSelection(adminStoryTextSelectionAnchor, adminStoryTextCursor)) SetAdminStoryText(DeleteAdminStorySelection(t));
            else if (k.backspaceKey.wasPressedThisFrame && adminStoryTextCursor > 0) { SetAdminStoryText(t.Remove(adminStoryTextCursor - 1, 1)); adminStoryTextCursor--; }
            else if (k.deleteKey.wasPressedThisFrame && adminStoryTextCursor < t.Length) SetAdminStoryText(t.Remove(adminStoryTextCursor, 1));
            // The text is read again because a deletion earlier in this frame may have changed it.
            // The newline replaces any selection and obeys the same 16000 limit.
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) { t = DeleteAdminStorySelection(GetAdminStoryText()); adminStoryTextCursor = Mathf.Clamp(adminStoryTextCursor, 0, t.Length); if (t.Length < 16000) SetAdminStoryText(t.Insert(adminStoryTextCursor++, "\n")); }
        }
        /// <summary>
        /// Hit-tests a pointer press against the same design-space rectangles the draw methods use.
        /// The first matching rectangle acts and returns, so this order decides overlaps.
        /// </summary>
        void UpdateAdminCharacterEditorInput()
        {
            if (!TryGetPointerPress(out var pos)) return;
            // While the delete confirmation is open it takes every click. Only its two buttons
            // act; any other press is swallowed, so the editor underneath can't change.
            if (adminCharacterDeleteConfirmationOpen) { var cancel=new Rect(395f,438f,220f,50f); var confirm=new Rect(665f,438f,220f,50f); if(cancel.Contains(pos)){adminCharacterDeleteConfirmationOpen=false;PlayUi();return;}if(confirm.Contains(pos)){DeleteAdminCharacter();PlayUi();} return; }
            // The row comes from the press position plus the list scroll at 38 units per row, the
            // same pitch and count (12 plus custom characters) as the draw loop. Example: a press
            // at y 200 with scroll 0 gives floor(88 / 38) = 2, the third entry. A press below the
            // last row does nothing but still returns.
            var list=new Rect(48f,112f,310f,500f); if(list.Contains(pos)){int row=Mathf.FloorToInt((pos.y-list.y+adminCharacterListScroll.y)/38f);int count=12+CustomCharacterCount();if(row>=0&&row<count){OpenAdminCharacterEditor(row);PlayUi();}return;}
            if(new Rect(48f,626f,145f,42f).Contains(pos)){CreateAdminCharacter();PlayUi();return;}
            // Back closes the editor and drops the unsaved draft and the text focus.
            if(new Rect(205f,626f,153f,42f).Contains(pos)){adminCharacterEditorOpen=false;adminCharacterDraft=null;adminCharacterTextField=AdminCharacterTextField.None;PlayUi();return;}
            // Switching language changes which text the focused field edits, so the cursor is
            // clamped to the new length and the selection cleared. The story view also scrolls
            // back to the top.
            if(new Rect(410f,145f,145f,32f).Contains(pos)){adminCharacterEnglish=false;ClampAdminCharacterCursor();adminCharacterStoryScroll=Vector2.zero;PlayUi();return;}
            if(new Rect(565f,145f,145f,32f).Contains(pos)){adminCharacterEnglish=true;ClampAdminCharacterCursor();adminCharacterStoryScroll=Vector2.zero;PlayUi();return;}
            // Alliance/enemy can be toggled only on custom characters (BuiltInIndex below 0). With
            // no draft, the null-conditional comparison is false and the click falls through.
            if(adminCharacterDraft?.BuiltInIndex<0 && new Rect(968f,103f,105f,30f).Contains(pos)){adminCharacterDraft.IsEnemy=false;PlayUi();return;}
            if(adminCharacterDraft?.BuiltInIndex<0 && new Rect(1081f,103f,105f,30f).Contains(pos)){adminCharacterDraft.IsEnemy=true;PlayUi();return;}
            if(new Rect(530f,103f,420f,30f).Contains(pos)){FocusAdminCharacterText(AdminCharacterTextField.Name);return;}
            if(new Rect(530f,190f,656f,30f).Contains(pos)){FocusAdminCharacterText(AdminCharacterTextField.Gender);return;}
            if(new Rect(530f,232f,656f,30f).Contains(pos)){FocusAdminCharacterText(AdminCharacterTextField.Specialty);return;}
            // Focusing first moves the cursor to the end; SetAdminCharacterStoryCursorFromPoint
            // then places it at the click, so this order matters.
            if(new Rect(410f,302f,776f,190f).Contains(pos)){FocusAdminCharacterText(AdminCharacterTextField.Story);SetAdminCharacterStoryCursorFromPoint(pos);return;}
            if(new Rect(530f,508f,470f,30f).Contains(pos)){FocusAdminCharacterText(AdminCharacterTextField.ImagePath);return;}
            if(new Rect(1010f,508f,176f,30f).Contains(pos)){ImportAdminCharacterImage();PlayUi();return;}
            if(new Rect(410f,606f,180f,42f).Contains(pos)){SaveAdminCharacter();PlayUi();return;}
            if(new Rect(600f,606f,180f,42f).Contains(pos)){OpenAdminCharacterDeleteConfirmation();PlayUi();}
        }
        /// <summary>
        /// Redraws the whole editor each frame. Button return values are ignored because clicks are
        /// handled in UpdateAdminCharacterEditorInput, so any rectangle changed here must change
        /// there too.
        /// </summary>
        void DrawAdminCharacterEditor()
        {
            DrawSolidRect(new Rect(0,0,DesignWidth,DesignHeight),Background);DrawSignalWindowFrame(new Rect(22,22,1236,676),new Color32(3,17,28,252));
            GUI.Label(new Rect(48,38,390,42),Localization.T("CHARAKTERE","CHARACTERS"),popupTitleStyle);GUI.Label(new Rect(48,78,330,26),Localization.T("Profile auswählen oder neu anlegen","Select profiles or create a new one"),controlHintStyle);
            // The scroll content is at least as tall as the 500-unit view and grows by 38 units
            // per entry, the row pitch the click handler divides by.
            int count=12+CustomCharacterCount();var list=new Rect(48,112,310,500);adminCharacterListScroll=GUI.BeginScrollView(list,adminCharacterListScroll,new Rect(0,0,286,Mathf.Max(500,count*38)));
            // Each entry shows ALLIANCE or ENEMY with the name, and is highlighted when its index
            // equals adminCharacterSelection.
            for(int i=0;i<count;i++){var item=CharacterDraftForListIndex(i);string kind=item.IsEnemy?Localization.T("GEGNER","ENEMY"):Localization.T("ALLIANZ","ALLIANCE");GUI.Button(new Rect(0,i*38,278,32),kind+" · "+item.Name,i==adminCharacterSelection?difficultySelectedStyle:difficultyButtonStyle);}GUI.EndScrollView();
            GUI.Button(new Rect(48,626,145,42),Localization.T("NEU","NEW"),difficultySelectedStyle);GUI.Button(new Rect(205,626,153,42),Localization.T("ZURÜCK","BACK"),difficultyButtonStyle);
            // Without a draft, only the list and its two buttons are drawn.
            if(adminCharacterDraft==null)return;DrawChamferedFrame(new Rect(382,86,838,582),new Color32(4,18,30,255),Orange,3f,9f);
            // Both styles turn rich text off, so typed text and cursor markers show literally. The
            // single-line inputs don't wrap; the story body does.
            var inputStyle=new GUIStyle(storyBodyStyle){richText=false,wordWrap=false,alignment=TextAnchor.MiddleLeft,padding=new RectOffset(8,8,5,5)};
            var bodyStyle=new GUIStyle(storyBodyStyle){richText=false,wordWrap=true,alignment=TextAnchor.UpperLeft,padding=new RectOffset(8,8,8,8)};
            GUI.Label(new Rect(410,103,120,28),Localization.T("NAME","NAME"),popupLabelStyle);DrawAdminCharacterTextBox(new Rect(530,103,420,30),AdminCharacterTextField.Name,adminCharacterDraft.Name,inputStyle);
            GUI.Button(new Rect(968,103,105,30),Localization.T("ALLIANZ","ALLIANCE"),!adminCharacterDraft.IsEnemy?difficultySelectedStyle:difficultyButtonStyle);
            GUI.Button(new Rect(1081,103,105,30),Localization.T("GEGNER","ENEMY"),adminCharacterDraft.IsEnemy?difficultySelectedStyle:difficultyButtonStyle);
            GUI.Button(new Rect(410,145,145,32),"DEUTSCH",!adminCharacterEnglish?difficultySelectedStyle:difficultyButtonStyle);
            GUI.Button(new Rect(565,145,145,32),"ENGLISH",adminCharacterEnglish?difficultySelectedStyle:difficultyButtonStyle);
            // Gender, specialty and story show the German or English text chosen by
            // adminCharacterEnglish, the same text GetAdminCharacterText edits.
            GUI.Label(new Rect(410,190,120,28),Localization.T("GESCHLECHT","GENDER"),popupLabelStyle);DrawAdminCharacterTextBox(new Rect(530,190,656,30),AdminCharacterTextField.Gender,adminCharacterEnglish?adminCharacterDraft.GenderEnglish:adminCharacterDraft.GenderGerman,inputStyle);
            GUI.Label(new Rect(410,232,120,28),Localization.T("SPEZIALGEBIET","SPECIALTY"),popupLabelStyle);DrawAdminCharacterTextBox(new Rect(530,232,656,30),AdminCharacterTextField.Specialty,adminCharacterEnglish?adminCharacterDraft.SpecialtyEnglish:adminCharacterDraft.SpecialtyGerman,inputStyle);
            // Story height is the wrapped height of the text with its markers plus one extra line,
            // plus a 24-unit margin, and never below 180. This leaves room in the scroll view for
            // the last line.
            GUI.Label(new Rect(410,274,776,26),Localization.T("STORY · STRG+A · SHIFT/STRG+PFEILE · COPY & PASTE","STORY · CTRL+A · SHIFT/CTRL+ARROWS · COPY & PASTE"),controlHintStyle);var storyText=adminCharacterEnglish?adminCharacterDraft.StoryEnglish:adminCharacterDraft.StoryGerman;var storyDisplay=AdminCharacterTextWithCursor(AdminCharacterTextField.Story,storyText);float storyHeight=Mathf.Max(180f,bodyStyle.CalcHeight(new GUIContent(storyDisplay+"\n"),730f)+24f);adminCharacterStoryScroll=GUI.BeginScrollView(new Rect(410,302,776,190),adminCharacterStoryScroll,new Rect(0,0,750,storyHeight));GUI.Label(new Rect(0,0,750,storyHeight),storyDisplay,bodyStyle);GUI.EndScrollView();
            GUI.Label(new Rect(410,508,120,28),Localization.T("BILD","IMAGE"),popupLabelStyle);DrawAdminCharacterTextBox(new Rect(530,508,470,30),AdminCharacterTextField.ImagePath,adminCharacterImagePath,inputStyle);GUI.Button(new Rect(1010,508,176,30),Localization.T("DATEIPFAD LADEN","LOAD FILE PATH"),difficultyButtonStyle);
            DrawAdminCharacterPortrait(new Rect(1050,548,136,82),adminCharacterDraft);GUI.Label(new Rect(410,545,620,42),Localization.T("Pfad per Copy & Paste einfügen (PNG/JPG). Das Bild wird beim Charakter gespeichert.","Paste a PNG/JPG path. The image is stored with the character."),controlHintStyle);
            // Built-in characters show a system label in place of delete, and
            // adminCharacterMessage appears beside the buttons.
            GUI.Button(new Rect(410,606,180,42),Localization.T("SPEICHERN","SAVE"),difficultySelectedStyle);GUI.Button(new Rect(600,606,180,42),adminCharacterDraft.BuiltInIndex<0?Localization.T("LÖSCHEN","DELETE"):Localization.T("SYSTEMFIGUR","SYSTEM CHARACTER"),difficultyButtonStyle);GUI.Label(new Rect(800,606,385,42),adminCharacterMessage,controlHintStyle);
            // The confirmation is drawn last so it lies over the editor.
            if(adminCharacterDeleteConfirmationOpen)DrawAdminCharacterDeleteConfirmation();
        }
        /// <summary>
        /// Darkens the whole screen and draws the delete prompt with the character name. Its button
        /// rectangles must stay equal to the cancel and confirm rectangles in
        /// UpdateAdminCharacterEditorInput.
        /// </summary>
        void DrawAdminCharacterDeleteConfirmation()
        {
            DrawSolidRect(new Rect(0,0,DesignWidth,DesignHeight),new Color(0,0,0,.82f));DrawSignalWindowFrame(new Rect(335,205,610,315),new Color32(4,18,30,255));
            GUI.Label(new Rect(375,232,530,45),Localization.T("CHARAKTER LÖSCHEN?","DELETE CHARACTER?"),popupTitleStyle);
            string name=adminCharacterDraft?.Name??string.Empty;GUI.Label(new Rect(395,300,490,95),Localization.T("Soll „"+name+"“ wirklich dauerhaft gelöscht werden?\n\nDiese Aktion kann nicht rückgängig gemacht werden.","Do you really want to permanently delete “"+name+"”?\n\nThis action cannot be undone."),storyBodyStyle);
            GUI.Button(new Rect(395,438,220,50f),Localization.T("ABBRECHEN","CANCEL"),difficultyButtonStyle);GUI.Button(new Rect(665,438,220,50f),Localization.T("JA, LÖSCHEN","YES, DELETE"),difficultySelectedStyle);
        }
        /// <summary>
        /// The frame is orange for the focused field and blue otherwise. The text is drawn with the
        /// markers from AdminCharacterTextWithCursor.
        /// </summary>
        void DrawAdminCharacterTextBox(Rect rect,AdminCharacterTextField field,string value,GUIStyle style)
        {
            DrawChamferedFrame(rect,new Color32(2,13,23,255),adminCharacterTextField==field?Orange:(Color)new Color32(22,92,126,255),2f,4f);
            GUI.Label(rect,AdminCharacterTextWithCursor(field,value),style);
        }
        /// <summary>
        /// Returns the text for display; only the focused field gets cursor or selection markers.
        /// </summary>
        string AdminCharacterTextWithCursor(AdminCharacterTextField field,string value)
        {
            if(value==null)value=string.Empty;
            if(adminCharacterTextField!=field)return value;
            int c=Mathf.Clamp(adminCharacterTextCursor,0,value.Length);
            if(HasTextSelection(adminCharacterTextSelectionAnchor,c))
            {
                TextSelectionRange(adminCharacterTextSelectionAnchor,c,out int start,out int end);
                // The end marker is inserted first so the start index still points at the same
                // place. Example: "abcdef" with range 1 to 4 gives "abcd▐ef", then "a▌bcd▐ef".
                return value.Insert(end,"▐").Insert(start,"▌");
            }
            // The caret blinks on unscaled time, shown for 0.55 of each second, so it keeps
            // blinking when the time scale is 0. A space is inserted in the hidden phase, so the
            // displayed length stays the same.
            return value.Insert(c,Time.unscaledTime%1f<.55f?"|":" ");
        }
        /// <summary>
        /// Focusing a field puts the cursor at its end and clears the selection by setting the
        /// anchor to -1.
        /// </summary>
        void FocusAdminCharacterText(AdminCharacterTextField field)
        {
            adminCharacterTextField=field;
            adminCharacterTextCursor=GetAdminCharacterText(field).Length;
            adminCharacterTextSelectionAnchor=-1;
            PlayUi();
        }
        /// <summary>
        /// Name and image path are shared by both languages, while gender, specialty and story
        /// follow adminCharacterEnglish. Null values and a missing draft come back as empty
        /// strings.
        /// </summary>
        string GetAdminCharacterText(AdminCharacterTextField field)
        {
            if(adminCharacterDraft==null)
                return string.Empty;
            switch(field)
            {
                case AdminCharacterTextField.Name: return adminCharacterDraft.Name??string.Empty;
                case AdminCharacterTextField.Gender: return adminCharacterEnglish?adminCharacterDraft.GenderEnglish??string.Empty:adminCharacterDraft.GenderGerman??string.Empty;
                case AdminCharacterTextField.Specialty: return adminCharacterEnglish?adminCharacterDraft.SpecialtyEnglish??string.Empty:adminCharacterDraft.SpecialtyGerman??string.Empty;
                case AdminCharacterTextField.Story: return adminCharacterEnglish?adminCharacterDraft.StoryEnglish??string.Empty:adminCharacterDraft.StoryGerman??string.Empty;
                case AdminCharacterTextField.ImagePath: return adminCharacterImagePath??string.Empty;
            }
            return string.Empty;
        }
        /// <summary>
        /// Mirrors GetAdminCharacterText. With no draft nothing is stored, not even the image path,
        /// and null is stored as an empty string.
        /// </summary>
        void SetAdminCharacterText(AdminCharacterTextField field,string value)
        {
            if(adminCharacterDraft==null)return;
            if(value==null)value=string.Empty;
            switch(field)
            {
                case AdminCharacterTextField.Name: adminCharacterDraft.Name=value;break;
                case AdminCharacterTextField.Gender:
                    if(adminCharacterEnglish)adminCharacterDraft.GenderEnglish=value;else adminCharacterDraft.GenderGerman=value;break;
                case AdminCharacterTextField.Specialty:
                    if(adminCharacterEnglish)adminCharacterDraft.SpecialtyEnglish=value;else adminCharacterDraft.SpecialtyGerman=value;break;
                case AdminCharacterTextField.Story:
                    if(adminCharacterEnglish)adminCharacterDraft.StoryEnglish=value;else adminCharacterDraft.StoryGerman=value;break;
                case AdminCharacterTextField.ImagePath:adminCharacterImagePath=value;break;
            }
        }
        /// <summary>
        /// Follows the same typing rule as the story box, but the limit comes from
        /// AdminCharacterTextLimit for the focused field.
        /// </summary>
        void OnAdminCharacterTextInput(char character)
        {
            if(char.IsControl(character)||adminCharacterTextField==AdminCharacterTextField.None)return;
            var keyboard=UnityEngine.InputSystem.Keyboard.current;
            if(keyboard!=null&&(keyboard.leftCtrlKey.isPressed||keyboard.rightCtrlKey.isPressed))return;
            string text=GetAdminCharacterText(adminCharacterTextField);int limit=AdminCharacterTextLimit(adminCharacterTextField);
            text=DeleteAdminCharacterSelection(text);
            if(text.Length>=limit)return;
            adminCharacterTextCursor=Mathf.Clamp(adminCharacterTextCursor,0,text.Length);
            SetAdminCharacterText(adminCharacterTextField,text.Insert(adminCharacterTextCursor++,character.ToString()));
        }
        /// <summary>
        /// Handles the keyboard each frame for the focused editor field. Unlike the story box it
        /// has no cut, checks paste before copy, and clamps plain arrow moves itself.
        /// </summary>
        void UpdateAdminCharacterKeyboard()
        {
            var keyboard=UnityEngine.InputSystem.Keyboard.current;
            if(keyboard==null||adminCharacterTextField==AdminCharacterTextField.None)return;
            string text=GetAdminCharacterText(adminCharacterTextField);bool ctrl=keyboard.leftCtrlKey.isPressed||keyboard.rightCtrlKey.isPressed;bool extend=keyboard.shiftKey.isPressed;
            if(ctrl&&keyboard.aKey.wasPressedThisFrame){adminCharacterTextSelectionAnchor=0;adminCharacterTextCursor=text.Length;return;}
            if(ctrl&&keyboard.vKey.wasPressedThisFrame)
            {
                string paste=GUIUtility.systemCopyBuffer??string.Empty;text=DeleteAdminCharacterSelection(text);
                // Example: a 75-character name with a 10-character clipboard gives room 5, so only
                // 5 characters are pasted.
                int room=AdminCharacterTextLimit(adminCharacterTextField)-text.Length;if(paste.Length>room)paste=paste.Substring(0,Mathf.Max(0,room));
                adminCharacterTextCursor=Mathf.Clamp(adminCharacterTextCursor,0,text.Length);SetAdminCharacterText(adminCharacterTextField,text.Insert(adminCharacterTextCursor,paste));adminCharacterTextCursor+=paste.Length;return;
            }
            if(ctrl&&keyboard.cKey.wasPressedThisFrame){GUIUtility.systemCopyBuffer=SelectedText(text,adminCharacterTextSelectionAnchor,adminCharacterTextCursor,true);return;}
            if(keyboard.leftArrowKey.wasPressedThisFrame)MoveAdminCharacterCursor(ctrl?PreviousWordBoundary(text,adminCharacterTextCursor):Mathf.Max(0,adminCharacterTextCursor-1),extend);
            if(keyboard.rightArrowKey.wasPressedThisFrame)MoveAdminCharacterCursor(ctrl?NextWordBoundary(text,adminCharacterTextCursor):Mathf.Min(text.Length,adminCharacterTextCursor+1),extend);
            if(ctrl&&keyboard.upArrowKey.wasPressedThisFrame)MoveAdminCharacterCursor(PreviousParagraphBoundary(text,adminCharacterTextCursor),extend);
            if(ctrl&&keyboard.downArrowKey.wasPressedThisFrame)MoveAdminCharacterCursor(NextParagraphBoundary(text,adminCharacterTextCursor),extend);
            if(keyboard.homeKey.wasPressedThisFrame)MoveAdminCharacterCursor(0,extend);
            if(keyboard.endKey.wasPressedThisFrame)MoveAdminCharacterCursor(text.Length,extend);
            // Page Up and Page Down move the cursor 1000 characters and scroll the story view by
            // 160 units, whichever field is focused.
            if(keyboard.pageUpKey.wasPressedThisFrame){MoveAdminCharacterCursor(Mathf.Max(0,adminCharacterTextCursor-1000),extend);adminCharacterStoryScroll.y=Mathf.Max(0,adminCharacterStoryScroll.y-160);}
            if(keyboard.pageDownKey.wasPressedThisFrame){MoveAdminCharacterCursor(Mathf.Min(text.Length,adminCharacterTextCursor+1000),extend);adminCharacterStoryScroll.y+=160;}
            if((keyboard.backspaceKey.wasPressedThisFrame||keyboard.deleteKey.wasPressedThisFrame)&&HasTextSelection(adminCharacterTextSelectionAnchor,adminCharacterTextCursor))SetAdminCharacterText(adminCharacterTextField,DeleteAdminCharacterSelection(text));
            else if(keyboard.backspaceKey.wasPressedThisFrame&&adminCharacterTextCursor>0){SetAdminCharacterText(adminCharacterTextField,text.Remove(adminCharacterTextCursor-1,1));adminCharacterTextCursor--;}
            else if(keyboard.deleteKey.wasPressedThisFrame&&adminCharacterTextCursor<text.Length)SetAdminCharacterText(adminCharacterTextField,text.Remove(adminCharacterTextCursor,1));
            // Enter adds a newline only in the story; in single-line fields it ends editing by
            // clearing focus. The text is read again because a deletion earlier in this frame may
            // have changed it.
            if(keyboard.enterKey.wasPressedThisFrame||keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                if(adminCharacterTextField==AdminCharacterTextField.Story){text=GetAdminCharacterText(adminCharacterTextField);text=DeleteAdminCharacterSelection(text);adminCharacterTextCursor=Mathf.Clamp(adminCharacterTextCursor,0,text.Length);if(text.Length<AdminCharacterTextLimit(adminCharacterTextField))SetAdminCharacterText(adminCharacterTextField,text.Insert(adminCharacterTextCursor++,"\n"));}
                else adminCharacterTextField=AdminCharacterTextField.None;
            }
            // Escape drops focus but keeps the edits already written to the draft.
            if(keyboard.escapeKey.wasPressedThisFrame)adminCharacterTextField=AdminCharacterTextField.None;
        }
        /// <summary>
        /// Maximum length per field. None gets 0, but callers return before using it when no field
        /// is focused.
        /// </summary>
        static int AdminCharacterTextLimit(AdminCharacterTextField field)
        {
            switch(field){case AdminCharacterTextField.Name:return 80;case AdminCharacterTextField.Gender:return 80;case AdminCharacterTextField.Specialty:return 240;case AdminCharacterTextField.Story:return 16000;case AdminCharacterTextField.ImagePath:return 1024;default:return 0;}
        }
        /// <summary>
        /// Used after a language switch: the cursor is clamped to the focused field's new text and
        /// any selection is dropped.
        /// </summary>
        void ClampAdminCharacterCursor()
        {
            adminCharacterTextCursor=Mathf.Clamp(adminCharacterTextCursor,0,GetAdminCharacterText(adminCharacterTextField).Length);
            adminCharacterTextSelectionAnchor=-1;
        }
    }
}
