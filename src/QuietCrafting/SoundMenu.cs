/*
 * ChatCommand prefixes the console's command invocation so that matching text opens SoundLogWindow
 * instead of running as a command. SoundLogWindow builds a screen-space canvas through
 * NativeSoundTheme, which picks game sprites by name with generated fallbacks and clones the game
 * font, its atlases and materials so glyph additions stay private. While open, the window holds
 * player input and rebuilds its eight reusable rows when the plugin's settings generation or the
 * history snapshot changes. It sends mute changes through the plugin. Destroying the window
 * releases the input hold and disposes the assets the theme owns.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuietCrafting
{
    internal static class ChatCommand
    {
        /// <summary>
        /// Looks up an instance method InvokeCommand(string) on a console type found by name. If
        /// the type or method is absent, or the method does not return object, it warns and returns
        /// false without patching; the prefix assigns __result as an object, so it needs that
        /// return type.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            var method = AccessTools.TypeByName("QFSW.QC.QuantumConsole")
                ?.GetMethod("InvokeCommand", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null, new[] { typeof(string) }, null);
            if (method == null || method.ReturnType != typeof(object))
            {
                Plugin.Warn("Compatible chat command handler not found; /sounds is unavailable.");
                return false;
            }
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(ChatCommand), nameof(BeforeInvoke)));
            return true;
        }
        /// <summary>
        /// Harmony passes the first argument as __0. Text that does not match lets the original
        /// run. Matching text sets the command's result to null and returns false, so the original
        /// never runs, even when opening the window fails.
        /// </summary>
        private static bool BeforeInvoke(object __instance, string __0, ref object __result)
        {
            if (!SoundLogCommandText.Matches(__0)) return true;
            __result = null;
            try
            {
                // Deactivate is looked up without parameters and skipped when absent; where it
                // exists, the console closes before the window appears.
                __instance.GetType().GetMethod("Deactivate", Type.EmptyTypes)?.Invoke(__instance, null);
                SoundLogWindow.Show();
            }
            catch (Exception exception) { Plugin.Warn("Could not open /sounds: " + exception); }
            return false;
        }
    }

    /// <summary>
    /// Builds the menu's widgets. Game sprites are found by exact name, with Art's generated
    /// sprites as fallbacks. The cloned font, its atlases and the materials created here are owned
    /// by this object and destroyed in Dispose.
    /// </summary>
    internal sealed class NativeSoundTheme : IDisposable
    {
        internal readonly SoundMenuArt Art = new SoundMenuArt();
        internal readonly Sprite Frame, Paper, RedButton, ScrollTrack, ScrollHandle;
        private readonly Sprite pressedButton, hoverButton;
        private readonly TMP_FontAsset font, ownedFont;
        private readonly Material ownedFontMaterial, plainTextMaterial;
        internal static readonly Color Ink = new Color32(63, 36, 25, 255);
        internal static readonly Color Cream = new Color32(255, 243, 219, 255);
        internal static readonly Color Gold = new Color32(255, 224, 104, 255);
        internal static readonly Color Brown = new Color32(111, 72, 50, 255);
        internal static readonly Color PaperColor = new Color32(197, 174, 126, 255);
        internal static readonly Color Red = new Color32(158, 39, 32, 255);

        internal NativeSoundTheme()
        {
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The list
            // is taken once and searched by Find.
            var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            Frame = Art.Window; Paper = Art.Paper;
            RedButton = Find("popup_button_confirm_normal-hover-push_0") ?? Art.Window;
            pressedButton = Find("popup_button_confirm_normal-hover-push_2");
            hoverButton = Find("popup_button_confirm_normal-hover-push_1");
            ScrollTrack = Find("store_scrollbar_track") ?? Art.Field;
            ScrollHandle = Find("scrollbar_knob") ?? Art.ActiveTab;
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Prefers a font whose name contains the outlined name, then one containing the plain
            // name, then the TextMeshPro default font.
            font = fonts.FirstOrDefault(candidate => candidate && candidate.name.IndexOf(
                "GurajadaOutlined", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? fonts.FirstOrDefault(candidate => candidate && candidate.name.IndexOf(
                    "Gurajada", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? TMP_Settings.defaultFontAsset;
            // Only a font matched by name is cloned; the default font is used as it stands.
            if (font && font.name.IndexOf("Gurajada", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Adding glyphs writes into a font's atlas textures, so the clone gets its own
                // copy of every atlas and the game's font is left unchanged.
                ownedFont = UnityEngine.Object.Instantiate(font);
                ownedFont.name = "QuietCrafting.MenuFont";
                Texture2D[] source = font.atlasTextures;
                var atlases = new Texture2D[source.Length];
                for (int index = 0; index < source.Length; index++)
                {
                    if (!source[index]) continue;
                    atlases[index] = UnityEngine.Object.Instantiate(source[index]);
                    atlases[index].name = "QuietCrafting.MenuFont Atlas " + index;
                    if (atlases[index] == source[index])
                        throw new InvalidOperationException("Menu font atlas was not isolated from the game.");
                }
                ownedFont.atlasTextures = atlases;
                // The cached primary atlas field is cleared. The check below requires atlasTexture
                // to resolve to the private first atlas and throws otherwise, including when the
                // font has no atlases.
                AccessTools.Field(typeof(TMP_FontAsset), "m_AtlasTexture")?.SetValue(ownedFont, null);
                if (atlases.Length == 0 || !atlases[0] || ownedFont.atlasTexture != atlases[0])
                    throw new InvalidOperationException("Menu font is not using its private primary atlas.");
                // The cloned material's main texture points at the private first atlas, so
                // rendering samples the clone rather than the game's texture.
                if (font.material)
                {
                    ownedFontMaterial = new Material(font.material) { name = "QuietCrafting.MenuFont Material" };
                    if (atlases.Length != 0 && atlases[0]) ownedFontMaterial.mainTexture = atlases[0];
                    ownedFont.material = ownedFontMaterial;
                }
                // Range(32, 95) yields codes 32 through 126: the space and every printable ASCII
                // character.
                string glyphs = new string(Enumerable.Range(32, 95).Select(code => (char)code).ToArray());
                ownedFont.TryAddCharacters(glyphs, out string missing, false);
                if (!string.IsNullOrEmpty(missing)) Plugin.Warn("Menu font lacks printable characters: " + missing);
                Plugin.Report("Sound menu font: " + AtlasCount(atlases) +
                    " private atlas texture(s); dynamic glyph updates are isolated from the game font.");

                // Scans codes 33 to 126, skipping the space, which has no ink, for the highest
                // glyph top and the lowest glyph bottom. Each side gets 4 units of padding: with
                // ascent 60 and descent -15, ascentLine is 64, descentLine is -19 and lineHeight
                // is 83. If no glyph is found, the font keeps its own face metrics.
                float ascent = 0f, descent = 0f;
                for (uint code = 33; code <= 126; code++)
                {
                    if (!ownedFont.characterLookupTable.TryGetValue(code, out TMP_Character character) || character.glyph == null) continue;
                    var metrics = character.glyph.metrics;
                    ascent = Mathf.Max(ascent, metrics.horizontalBearingY);
                    descent = Mathf.Min(descent, metrics.horizontalBearingY - metrics.height);
                }
                if (ascent > 0f)
                {
                    var face = ownedFont.faceInfo;
                    face.ascentLine = ascent + 4f; face.descentLine = descent - 4f;
                    face.lineHeight = face.ascentLine - face.descentLine;
                    ownedFont.faceInfo = face;
                }
                font = ownedFont;
            }
            // Zeroes the dilation, outline and underlay floats, clears their colours and disables
            // their keywords, so labels not marked as outlined draw as a flat fill. HasProperty
            // skips any name the shader lacks.
            if (font && font.material)
            {
                plainTextMaterial = new Material(font.material) { name = "QuietCrafting.PlainText" };
                foreach (string name in new[] { "_FaceDilate", "_OutlineWidth", "_OutlineSoftness",
                    "_WeightNormal", "_UnderlayDilate", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlaySoftness" })
                    if (plainTextMaterial.HasProperty(name)) plainTextMaterial.SetFloat(name, 0f);
                foreach (string name in new[] { "_OutlineColor", "_UnderlayColor", "_GlowColor" })
                    if (plainTextMaterial.HasProperty(name)) plainTextMaterial.SetColor(name, Color.clear);
                foreach (string keyword in new[] { "OUTLINE_ON", "UNDERLAY_ON", "UNDERLAY_INNER", "GLOW_ON" })
                    plainTextMaterial.DisableKeyword(keyword);
            }
            Plugin.Report("Sound menu theme: gold frame, upright tabs; native pressed artwork=" +
                (bool)pressedButton + ", font=" + font?.name + ".");
            Sprite Find(string name) { return sprites.FirstOrDefault(sprite => sprite && sprite.name == name); }
            int AtlasCount(Texture2D[] list) { return list.Count(atlas => atlas); }
        }

        /// <summary>
        /// Passing false to SetParent keeps the local values rather than the world position, so the
        /// new rect keeps its default centred anchors inside the parent.
        /// </summary>
        internal RectTransform Rect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Positions from the parent's top-left corner: anchors and pivot sit at (0, 1), x runs
        /// right and y runs down, so y is negated because UI y grows upward. Place(.., 36, 10, 480,
        /// 86) puts a 480 by 86 rect 36 units right of that corner and 10 units below it.
        /// </summary>
        internal RectTransform Place(string name, Transform parent, float x, float y, float width, float height)
        {
            RectTransform rect = Rect(name, parent);
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Sprites with borders are sliced and the rest are simple. The multiplier scales every
        /// sprite to 100 pixels per unit: a 50 ppu sprite gets 2, so its borders draw at the size a
        /// 100 ppu sprite's would. White keeps the artwork's own colours; the fallback colour shows
        /// only when there is no sprite.
        /// </summary>
        internal Image Image(RectTransform rect, Sprite sprite, Color fallback)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = sprite && sprite.border.sqrMagnitude > 0f
                ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            if (sprite) image.pixelsPerUnitMultiplier = 100f / sprite.pixelsPerUnit;
            image.color = sprite ? Color.white : fallback;
            return image;
        }

        /// <summary>
        /// Labels shrink to fit, starting at size. The minimum is the larger of 60 percent of size
        /// and 14, capped at size: 38 gives 22.8, 20 gives 14 and 10 gives 10. Rich text is off, so
        /// names print literally, and labels ignore raycasts, so clicks reach the button under
        /// them.
        /// </summary>
        internal TextMeshProUGUI Text(
            RectTransform rect, string text, float size, Color color, bool outlined = false)
        {
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font) label.font = font;
            if (!outlined && plainTextMaterial) label.fontSharedMaterial = plainTextMaterial;
            label.fontSize = size;
            label.color = color;
            label.alignment = TextAlignmentOptions.Left;
            label.richText = false;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            label.margin = Vector4.zero;
            label.enableAutoSizing = true;
            label.fontSizeMin = Mathf.Max(Mathf.Min(14f, size), size * 0.6f);
            label.fontSizeMax = size;
            label.overflowMode = TextOverflowModes.Truncate;
            if (outlined)
            {
                label.outlineColor = new Color32(49, 31, 23, 255);
                label.outlineWidth = 0.14f;
            }
            label.text = text;
            return label;
        }

        /// <summary>
        /// Builds a button on the red artwork. With a glyph, the caption starts 40 units in to
        /// leave room for the icon. The icon is 24 units, capped at the smaller side minus 8, so a
        /// 64 by 48 button gets 24. It is centred horizontally when there is no caption and sits 12
        /// units in otherwise. An empty caption is hidden, and the button starts unpressed.
        /// </summary>
        internal Button Button(
            RectTransform rect, string caption, UnityEngine.Events.UnityAction action,
            float captionOffsetY = 0f, SoundGlyph? glyph = null)
        {
            var image = Image(rect, RedButton, Red);
            var button = rect.gameObject.AddComponent<SoundMenuButton>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1f, .92f, .72f);
            colors.pressedColor = new Color(.78f, .67f, .5f);
            colors.disabledColor = new Color(.55f, .55f, .55f, .65f);
            button.colors = colors;
            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;
            RectTransform captionRect = Rect("Caption", rect);
            SoundLogWindow.Stretch(captionRect);
            captionRect.offsetMin = new Vector2(glyph.HasValue ? 40f : 8f, 4f);
            captionRect.offsetMax = new Vector2(-8f, 0f);
            var label = Text(captionRect, caption, 38f, Cream, true);
            label.alignment = TextAlignmentOptions.Center;
            RectTransform icon = null;
            if (glyph.HasValue)
            {
                float size = Mathf.Min(24f, Mathf.Min(rect.sizeDelta.x, rect.sizeDelta.y) - 8f);
                icon = Place("Icon", rect, string.IsNullOrEmpty(caption) ? (rect.sizeDelta.x - size) * .5f : 12f,
                    (rect.sizeDelta.y - size) * .5f - 1f, size, size);
                Image(icon, Art[glyph.Value], Cream).raycastTarget = false;
            }
            if (string.IsNullOrEmpty(caption)) captionRect.gameObject.SetActive(false);
            button.BindCaption(captionRect, captionOffsetY, icon);
            button.onClick.AddListener(action);
            SetToggle(button, false);
            return button;
        }

        /// <summary>
        /// Without pressed artwork, only SetPressedFace runs. Otherwise the button switches to
        /// sprite swapping: the base sprite is the pressed face when enabled, hovering shows the
        /// pressed face or the hover art, and a button that is not interactable gets the same grey
        /// tint as the disabled colour.
        /// </summary>
        internal void SetToggle(Button button, bool enabled)
        {
            ((SoundMenuButton)button).SetPressedFace(pressedButton, enabled);
            if (!pressedButton) return;
            var image = button.GetComponent<Image>();
            Sprite sprite = enabled ? pressedButton : RedButton;
            button.transition = Selectable.Transition.SpriteSwap;
            image.overrideSprite = null;
            image.sprite = sprite;
            image.color = button.interactable ? Color.white : new Color(.55f, .55f, .55f, .65f);
            button.spriteState = new SpriteState
            {
                highlightedSprite = enabled ? pressedButton : hoverButton ?? RedButton,
                pressedSprite = pressedButton,
                selectedSprite = sprite,
                disabledSprite = sprite,
            };
            ((SoundMenuButton)button).RefreshState();
        }

        /// <summary>
        /// Works only on buttons built with a glyph; other buttons have no Icon child, and Find
        /// returns null.
        /// </summary>
        internal void SetIcon(Button button, SoundGlyph glyph)
        {
            button.transform.Find("Icon").GetComponent<Image>().sprite = Art[glyph];
        }

        /// <summary>
        /// Tabs use no transition, because SelectTab moves them and swaps their art. The icon is
        /// centred near the top and the caption sits below it.
        /// </summary>
        internal Button PageTab(RectTransform rect, string caption, SoundGlyph glyph, UnityEngine.Events.UnityAction action)
        {
            var image = Image(rect, Art.ActiveTab, PaperColor);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;
            Image(Place("Tab icon", rect, (rect.sizeDelta.x - 28f) * .5f, 8f, 28f, 28f),
                Art[glyph], Cream).raycastTarget = false;
            Text(Place("Caption", rect, 8f, 34f, rect.sizeDelta.x - 16f, 38f), caption, 36f, Cream, true)
                .alignment = TextAlignmentOptions.Center;
            button.onClick.AddListener(action);
            return button;
        }

        /// <summary>
        /// Both states share the same bottom edge. A selected tab runs 86 units down from 0; an
        /// unselected one starts 8 units lower and is 78 tall, so only the top edge moves.
        /// </summary>
        internal void SelectTab(Button button, bool selected)
        {
            var rect = (RectTransform)button.transform;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, selected ? 0f : -8f);
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, selected ? 86f : 78f);
            button.GetComponent<Image>().sprite = selected ? Art.ActiveTab : Art.InactiveTab;
        }

        /// <summary>
        /// Builds a single-line field limited to 120 characters. The RectMask2D clips text to the
        /// inset area, and the placeholder uses the same style at 75 percent alpha.
        /// </summary>
        internal TMP_InputField Search(RectTransform rect)
        {
            var image = Image(rect, Art.Field, PaperColor);
            var icon = Image(Place("Search icon", rect, 14f, 14f, 24f, 24f), Art[SoundGlyph.Search], Ink);
            icon.raycastTarget = false;
            icon.color = Ink;
            RectTransform area = Rect("Text area", rect);
            SoundLogWindow.Stretch(area);
            area.offsetMin = new Vector2(48f, 4f);
            area.offsetMax = new Vector2(-14f, -4f);
            area.gameObject.AddComponent<RectMask2D>();
            RectTransform valueRect = Rect("Value", area);
            SoundLogWindow.Stretch(valueRect);
            var value = Text(valueRect, "", 38f, Ink);
            RectTransform holderRect = Rect("Placeholder", area);
            SoundLogWindow.Stretch(holderRect);
            var holder = Text(holderRect, "Search sound names...", 38f, Ink);
            holder.alpha = .75f;
            var field = rect.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = image;
            field.textViewport = area;
            field.textComponent = value;
            field.placeholder = holder;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.characterLimit = 120;
            field.pointSize = 38f;
            field.customCaretColor = true;
            field.caretColor = Ink;
            return field;
        }

        /// <summary>
        /// Searches inactive children too, so the hidden caption of an icon-only button is still
        /// found and updated.
        /// </summary>
        internal static void SetLabel(Button button, string text)
        {
            button.GetComponentInChildren<TextMeshProUGUI>(true).text = text;
        }

        /// <summary>
        /// Destroys only what the constructor created. Distinct stops an atlas listed twice from
        /// being destroyed twice; the game's font and sprites are not touched.
        /// </summary>
        public void Dispose()
        {
            Art.Dispose();
            if (plainTextMaterial) UnityEngine.Object.Destroy(plainTextMaterial);
            if (ownedFontMaterial) UnityEngine.Object.Destroy(ownedFontMaterial);
            if (ownedFont)
            {
                foreach (Texture2D atlas in ownedFont.atlasTextures.Distinct()) if (atlas) UnityEngine.Object.Destroy(atlas);
                UnityEngine.Object.Destroy(ownedFont);
            }
        }
    }

    /// <summary>
    /// The /sounds menu: recent and saved sounds, each row with a mute toggle. One window is open
    /// at a time, and the player's input is held while it is.
    /// </summary>
    internal sealed class SoundLogWindow : MonoBehaviour
    {
        private const int PageRows = 8;
        private const float RowHeight = 64f, TrackHeight = 402f;
        private static SoundLogWindow open;
        private readonly PlayerInputHold inputHold = new PlayerInputHold();
        private readonly RectTransform[] rows = new RectTransform[PageRows];
        private readonly TextMeshProUGUI[] labels = new TextMeshProUGUI[PageRows];
        private readonly Button[] muteButtons = new Button[PageRows], removeButtons = new Button[PageRows];
        private NativeSoundTheme theme;
        private Button recentTab, savedTab, pauseButton, clearButton, copyButton, masterButton, upButton, downButton;
        private Image lamp;
        private TMP_InputField search;
        private RectTransform handle;
        private SoundEntry[] recent = new SoundEntry[0];
        /// <summary>
        /// Name is the key used for muting; Text is what the row shows and what Copy writes.
        /// </summary>
        private (string Name, string Text)[] listed = new (string, string)[0];
        private bool showSaved, paused;
        /// <summary>
        /// first is the index in listed of the top visible row. generation is the settings
        /// generation the rows were last built for.
        /// </summary>
        private int first, generation;

        /// <summary>
        /// Reactivates the existing window if there is one. Otherwise it creates the canvas root,
        /// and AddComponent runs Awake at once, which builds the whole UI. DontDestroyOnLoad keeps
        /// the window across scene loads.
        /// </summary>
        internal static void Show()
        {
            if (open)
            {
                open.gameObject.SetActive(true);
                return;
            }
            var root = new GameObject("QuietCrafting.SoundMenu", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            DontDestroyOnLoad(root);
            open = root.AddComponent<SoundLogWindow>();
        }

        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = rect.offsetMax = new Vector2(0f, 0f);
        }

        /// <summary>
        /// Order matters: every widget must exist before Refresh reads it, and input is held only
        /// once the window is built.
        /// </summary>
        private void Awake()
        {
            var canvas = GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the game's own interface.
            canvas.sortingOrder = 5000;
            var scaler = GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // All positions below are in units of this 1920 by 1080 reference and are scaled to
            // the screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            theme = new NativeSoundTheme();
            // A new RectTransform is centred in its parent, so the window sits mid-screen.
            RectTransform window = theme.Rect("Window", transform);
            window.sizeDelta = new Vector2(960f, 760f);
            theme.Image(window, theme.Frame, NativeSoundTheme.Red);
            RectTransform tabs = theme.Place("Tabs", window, 36f, 10f, 480f, 86f);
            recentTab = theme.PageTab(theme.Place("Recent", tabs, 0f, 0f, 220f, 86f), "Recent", SoundGlyph.Wave, () => SelectPage(false));
            savedTab = theme.PageTab(theme.Place("Saved", tabs, 240f, 0f, 220f, 86f), "Saved", SoundGlyph.Bookmark, () => SelectPage(true));
            lamp = theme.Image(theme.Place("Lamp", window, 560f, 40f, 28f, 28f), theme.Art.LampOn, NativeSoundTheme.Gold);
            masterButton = theme.Button(theme.Place("Muting", window, 600f, 24f, 250f, 60f), "Muting", ToggleMuting);
            theme.Button(theme.Place("Close", window, 872f, 20f, 64f, 64f), "", () => Destroy(gameObject), 0f, SoundGlyph.Close);

            RectTransform page = theme.Place("Page", window, 24f, 96f, 912f, 640f);
            theme.Image(page, theme.Paper, NativeSoundTheme.PaperColor);
            search = theme.Search(theme.Place("Search", page, 20f, 18f, 480f, 60f));
            // A new filter starts again from the top row.
            search.onValueChanged.AddListener(_ => { first = 0; Refresh(); });
            pauseButton = theme.Button(theme.Place("Pause", page, 516f, 18f, 140f, 60f), "Pause", TogglePause, 0f, SoundGlyph.Pause);
            clearButton = theme.Button(theme.Place("Clear", page, 668f, 18f, 110f, 60f), "Clear", Clear, 0f, SoundGlyph.Trash);
            copyButton = theme.Button(theme.Place("Copy", page, 790f, 18f, 104f, 60f), "Copy", Copy, 0f, SoundGlyph.Copy);

            RectTransform list = theme.Place("List", page, 20f, 92f, 800f, 530f);
            theme.Image(list, theme.Art.List, NativeSoundTheme.PaperColor);
            for (int index = 0; index < PageRows; index++)
            {
                // Each lambda captures its own copy of the index. Capturing the loop variable
                // would give every button its final value, 8.
                int row = index;
                rows[row] = theme.Place("Row " + (row + 1), list, 8f, 8f + row * RowHeight, 784f, 60f);
                labels[row] = theme.Text(theme.Place("Name", rows[row], 12f, 6f, 612f, 48f), "", 30f, NativeSoundTheme.Ink);
                // The name is read from listed when the button is clicked, so the button acts on
                // whatever the row shows at that moment. It flips the selected mute state.
                muteButtons[row] = theme.Button(theme.Place("Mute " + (row + 1), rows[row], 636f, 6f, 64f, 48f), "",
                    () => Change(() => Plugin.SetMuted(listed[first + row].Name, !Plugin.IsSelectedMuted(listed[first + row].Name))),
                    0f, SoundGlyph.Off);
                removeButtons[row] = theme.Button(theme.Place("Remove " + (row + 1), rows[row], 710f, 6f, 64f, 48f), "",
                    () => Change(() => Plugin.RemoveSaved(listed[first + row].Name)), 0f, SoundGlyph.Trash);
            }
            // Scrolls by a whole page; Refresh clamps first to the valid range.
            upButton = theme.Button(theme.Place("Up", page, 836f, 92f, 56f, 56f), "", () => Scroll(-PageRows), 0f, SoundGlyph.Up);
            RectTransform track = theme.Place("Track", page, 846f, 156f, 36f, TrackHeight);
            theme.Image(track, theme.ScrollTrack, NativeSoundTheme.Brown);
            handle = theme.Place("Handle", track, 0f, 0f, 36f, TrackHeight);
            theme.Image(handle, theme.ScrollHandle, NativeSoundTheme.Gold);
            downButton = theme.Button(theme.Place("Down", page, 836f, 566f, 56f, 56f), "", () => Scroll(PageRows), 0f, SoundGlyph.Down);

            recent = Plugin.History.Snapshot();
            Refresh();
            inputHold.Acquire();
        }

        /// <summary>
        /// The snapshot counts as unchanged when its length matches and its first entries compare
        /// equal. On the Saved page, recent is kept current but the rows are not rebuilt.
        /// </summary>
        private void Update()
        {
            // Rows are rebuilt when the mute state moved; otherwise the recent list follows new
            // sounds unless it is paused.
            if (generation != Plugin.SettingsGeneration)
            {
                Refresh();
                return;
            }
            if (paused) return;
            SoundEntry[] latest = Plugin.History.Snapshot();
            if (latest.Length == recent.Length && (latest.Length == 0 || latest[0] == recent[0])) return;
            recent = latest;
            if (!showSaved) Refresh();
        }

        private void Refresh()
        {
            // Recording the generation first stops Update from rebuilding again on the next frame.
            generation = Plugin.SettingsGeneration;
            theme.SelectTab(recentTab, !showSaved);
            theme.SelectTab(savedTab, showSaved);
            // Pause, Clear and Copy act on the recent history, so they are hidden on the Saved
            // page.
            foreach (Button tool in new[] { pauseButton, clearButton, copyButton }) tool.gameObject.SetActive(!showSaved);
            pauseButton.name = paused ? "Play" : "Pause";
            NativeSoundTheme.SetLabel(pauseButton, pauseButton.name);
            theme.SetIcon(pauseButton, paused ? SoundGlyph.Play : SoundGlyph.Pause);
            bool enabled = Plugin.MutingEnabled;
            NativeSoundTheme.SetLabel(masterButton, enabled ? "Muting on" : "Muting off");
            theme.SetToggle(masterButton, enabled);
            lamp.sprite = enabled ? theme.Art.LampOn : theme.Art.LampOff;

            string filter = search.text.Trim();
            // Filtering is case-insensitive and checks only the name. An empty filter matches
            // every row, because IndexOf of an empty string returns 0.
            listed = (showSaved ? Plugin.SavedNames.Select(name => (name, name))
                : recent.Select(entry => (entry.Name, entry.ToString())))
                .Where(row => row.Item1.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();
            // The last page is kept full when the list shrinks below the scrolled position.
            first = Math.Max(0, Math.Min(first, listed.Length - PageRows));
            for (int row = 0; row < PageRows; row++)
            {
                bool used = first + row < listed.Length;
                rows[row].gameObject.SetActive(used);
                if (!used) continue;
                bool muted = Plugin.IsSelectedMuted(listed[first + row].Name);
                labels[row].text = listed[first + row].Text;
                theme.SetToggle(muteButtons[row], muted);
                theme.SetIcon(muteButtons[row], muted ? SoundGlyph.Check : SoundGlyph.Off);
                // Every row has a remove button, but it shows only on the Saved page.
                removeButtons[row].gameObject.SetActive(showSaved);
            }
            upButton.interactable = first > 0;
            downButton.interactable = first + PageRows < listed.Length;
            // The handle is as tall as the shown share of the list and moves down with the page.
            float height = TrackHeight * Math.Min(1f, PageRows / (float)Math.Max(1, listed.Length));
            handle.sizeDelta = new Vector2(handle.sizeDelta.x, height);
            handle.anchoredPosition = new Vector2(0f,
                -(TrackHeight - height) * first / Math.Max(1, listed.Length - PageRows));
        }

        private void SelectPage(bool saved)
        {
            showSaved = saved;
            first = 0;
            Refresh();
        }

        /// <summary>
        /// Does no clamping itself: Refresh clamps first, and Up and Down are disabled at the ends.
        /// </summary>
        private void Scroll(int rowCount)
        {
            first += rowCount;
            Refresh();
        }

        private void TogglePause()
        {
            paused = !paused;
            // Resuming takes a fresh snapshot, so sounds that arrived during the pause appear at
            // once.
            if (!paused) recent = Plugin.History.Snapshot();
            Refresh();
        }

        private void Clear()
        {
            // Clears the shared history as well as this window's copy.
            Plugin.History.Clear();
            recent = new SoundEntry[0];
            Refresh();
        }

        private void Copy()
        {
            // Copies every filtered row on every page, one per line, not just the eight shown.
            GUIUtility.systemCopyBuffer = string.Join("\n", listed.Select(row => row.Text));
        }

        private void ToggleMuting()
        {
            Change(() => Plugin.MutingEnabled = !Plugin.MutingEnabled);
        }

        /// <summary>
        /// A settings write that fails leaves the old state and is reported, not thrown into the UI.
        /// </summary>
        private void Change(Action change)
        {
            try { change(); }
            catch (Exception exception) { Plugin.Warn("Could not save sound settings: " + exception.Message); }
            Refresh();
        }

        /// <summary>
        /// The Close button destroys the window's object, which leads here: input is released and
        /// the owned assets are freed. open is cleared only if it still points at this window.
        /// </summary>
        private void OnDestroy()
        {
            inputHold.Release();
            theme?.Dispose();
            if (open == this) open = null;
        }
    }
}
