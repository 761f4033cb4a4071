/*
 * Builds and drives a screen overlay with a language button and a retreat button that forward taps
 * to the game. Create places the overlay in the shared safe-area canvas and makes sure UI input
 * runs through the Input System's EventSystem module. It reuses an overlay already under that
 * canvas by pointing it at the new game. Refresh then sets which buttons show, where the language
 * button sits and the current label texts.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed class MobileActionOverlay : MonoBehaviour
    {
        /// <summary>
        /// These are set only by Create; Refresh assumes they are already assigned.
        /// </summary>
        private Button languageButton;
        private Text languageText;
        private Button retreatButton;
        private ArchBattleGame game;

        /// <summary>
        /// Returns the overlay already found under the safe-area canvas, inactive ones included,
        /// after rebinding its game. Otherwise it builds a new one.
        /// </summary>
        public static MobileActionOverlay Create(ArchBattleGame owner)
        {
            SafeAreaCanvas safeArea = SafeAreaCanvas.CreateOrFind();
            EnsureInputSystemEventSystem();
            MobileActionOverlay existing = safeArea.GetComponentInChildren<MobileActionOverlay>(true);
            if (existing != null)
            {
                existing.game = owner;
                return existing;
            }
            GameObject go = new GameObject("Mobile Action Overlay", typeof(RectTransform), typeof(MobileActionOverlay));
            // The root is stretched over the whole safe-area content with zero offsets, so buttons
            // anchored to its edges stay inside the safe area.
            go.transform.SetParent(safeArea.Content, false);
            RectTransform root = go.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            MobileActionOverlay overlay = go.GetComponent<MobileActionOverlay>();
            overlay.game = owner;
            // Each anchor is a single point, so the offsets give both size and place. The language
            // button runs from 180 to 95 units left of the bottom centre and 26 to 82 units up,
            // making it 85 by 56.
            overlay.languageButton = overlay.CreateButton("Language", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-180f, 26f), new Vector2(-95f, 82f));
            overlay.languageText = overlay.languageButton.GetComponentInChildren<Text>();
            // The lambdas read overlay.game at click time, so a later Create that rebinds game
            // also redirects these clicks.
            overlay.languageButton.onClick.AddListener(() => overlay.game.ToggleLanguage());
            // Anchored at the bottom-right corner, this button is 195 wide and 56 high and sits 30
            // units in from the right edge.
            overlay.retreatButton = overlay.CreateButton("Retreat", new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-225f, 26f), new Vector2(-30f, 82f));
            overlay.retreatButton.GetComponentInChildren<Text>().text = "RETREAT";
            overlay.retreatButton.onClick.AddListener(() => overlay.game.RetreatFromMobile());
            return overlay;
        }

        private static void EnsureInputSystemEventSystem()
        {
            EventSystem eventSystem = FindAnyObjectByType<EventSystem>();
            if (eventSystem == null)
            {
                new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
                return;
            }

            // Adds the Input System UI module when the existing EventSystem lacks it.
            if (eventSystem.GetComponent<InputSystemUIInputModule>() == null)
            {
                eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            }
            StandaloneInputModule standalone = eventSystem.GetComponent<StandaloneInputModule>();
            if (standalone != null)
            {
                // The old module is disabled first because Destroy only takes effect at the end of
                // the frame. Disabling it stops the old module from handling input in the
                // meantime.
                standalone.enabled = false;
                Destroy(standalone);
            }
        }

        public void Refresh(bool menu, bool arena, bool humanControlsAttacker)
        {
            // The language button is hidden on every refresh, but it is still moved and relabelled
            // below.
            languageButton.gameObject.SetActive(false);
            // Retreat is offered only during an arena match in which the human controls the
            // attacker.
            retreatButton.gameObject.SetActive(arena && humanControlsAttacker);
            RectTransform rect = languageButton.GetComponent<RectTransform>();
            // Moves the language button to 225 to 145 units left of the bottom centre and 615 to
            // 671 units up, making it 80 by 56.
            rect.offsetMin = new Vector2(-225f, 615f);
            rect.offsetMax = new Vector2(-145f, 671f);
            languageText.text = Localization.Current == GameLanguage.English ? "EN" : "DE";
            retreatButton.GetComponentInChildren<Text>().text = Localization.T("RÜCKZUG", "RETREAT");
        }

        private Button CreateButton(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            // Each button gets a dark, slightly transparent background and a centred, bold white
            // label stretched to fill it.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(transform, false);
            go.GetComponent<Image>().color = new Color(0.08f, 0.28f, 0.4f, 0.92f);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;

            GameObject label = new GameObject("Label", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(go.transform, false);
            Text text = label.GetComponent<Text>();
            // LegacyRuntime.ttf is Unity's built-in font, so no font asset has to be supplied.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            RectTransform labelRect = label.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            return go.GetComponent<Button>();
        }
    }
}
