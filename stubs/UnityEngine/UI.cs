// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems) and
// TextMeshPro (TMPro): plain properties, events that invoke their listeners, nothing drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class RectMask2D : EventSystems.UIBehaviour { }
    public sealed class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
    }
    public sealed class GraphicRaycaster : EventSystems.UIBehaviour { }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor, disabledColor;
    }

    public struct Navigation
    {
        public enum Mode { None }
        public Mode mode;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public enum Transition { None, SpriteSwap }
        protected enum SelectionState { Normal, Pressed, Disabled }

        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public Transition transition { get; set; }
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;

        /// <summary>
        /// Here currentSelectionState is only Normal or Disabled, and only interactable decides
        /// which; Unity's Selectable also reports Pressed, Highlighted and Selected from pointer
        /// and selection state.
        /// </summary>
        protected SelectionState currentSelectionState => interactable ? SelectionState.Normal : SelectionState.Disabled;

        /// <summary>
        /// This method is empty in the stub and nothing here calls it; in Unity it applies the
        /// colour tint, sprite swap or animation for the new state.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public float height, horizontalBearingY;
    }

    public sealed class Glyph
    {
        public GlyphMetrics metrics { get; set; }
    }

    public struct FaceInfo
    {
        public float ascentLine, descentLine, lineHeight;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.TextCore;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { Left, Center }
    public enum TextOverflowModes { Truncate }

    public sealed class TMP_Character
    {
        public Glyph glyph { get; set; }
    }

    public sealed class TMP_FontAsset : Object
    {
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public Texture2D atlasTexture => atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public Material material { get; set; }
        public FaceInfo faceInfo { get; set; }
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        /// <summary>
        /// This stub adds nothing and reports success with no missing characters; TextMeshPro's
        /// font asset adds the glyphs to its atlas and returns the characters it could not add.
        /// </summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures)
        {
            missingCharacters = "";
            return true;
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public float alpha { get; set; } = 1f;
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        private string value = "";

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public RectTransform textViewport { get; set; }
        public TextMeshProUGUI textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public float pointSize { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }

        /// <summary>
        /// Setting other text raises onValueChanged, as typing does.
        /// </summary>
        public string text
        {
            get => value;
            set
            {
                // characterLimit is not applied here; TextMeshPro's input field cuts longer text
                // to the limit when the limit is above zero.
                string next = value ?? "";
                if (next == this.value) return;
                this.value = next;
                onValueChanged.Invoke(next);
            }
        }
    }
}
