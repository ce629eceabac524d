/*
 * Builds the menu's pixel-art sprites at runtime and provides a Button subclass that nudges its
 * caption and icon down while pressed. SoundMenuArt's constructor draws eight 24×24 frame sprites
 * with nine-slice borders and one outlined icon per SoundGlyph value. It records every texture and
 * sprite it creates so that Dispose can destroy them. SoundMenuButton moves nothing until
 * BindCaption has run. After that, SetPressedFace and every state transition recompute the caption
 * and icon offsets from the positions captured at binding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuietCrafting
{
    internal enum SoundGlyph
    {
        /// <summary>
        /// Icon draws each value through its switch; a value with no case leaves the mask empty and
        /// yields a fully transparent sprite.
        /// </summary>
        Wave, Bookmark, Search, Pause, Play, Trash, Copy, Check, Off, Close, Up, Down
    }

    // Programmatic 24px pixel-art sprites for the menu.
    internal sealed class SoundMenuArt : IDisposable
    {
        /// <summary>
        /// All are created in the constructor and stay owned by this instance; after Dispose they
        /// are destroyed and must not be used.
        /// </summary>
        internal readonly Sprite Window, Paper, Field, List, ActiveTab,
            InactiveTab, LampOn, LampOff;
        /// <summary>
        /// Holds each texture followed by its sprite, in creation order, so the reverse loop in
        /// Dispose destroys each sprite before its texture.
        /// </summary>
        private readonly List<UnityEngine.Object> owned =
            new List<UnityEngine.Object>();
        private readonly Dictionary<SoundGlyph, Sprite> icons =
            new Dictionary<SoundGlyph, Sprite>();

        internal SoundMenuArt()
        {
            Color32 Outline = C(65, 32, 21), Gold = C(222, 159, 46),
                Highlight = C(255, 226, 119);
            // Border colours are listed from the outside ring inward, and their count sets the
            // nine-slice border: five rings here give a border of six.
            Window = Frame("Window", C(111, 34, 27),
                Outline, Gold, Highlight, Gold, C(133, 49, 31));
            Paper = Frame("Page", C(197, 174, 126),
                Outline, C(150, 111, 71), C(226, 207, 162));
            Field = Frame("Search", C(220, 199, 153),
                Outline, C(242, 220, 170), C(155, 123, 76));
            List = Frame("List", C(195, 172, 126),
                C(104, 70, 43), C(226, 205, 159));
            ActiveTab = Frame("Active tab", C(235, 204, 128),
                Outline, Gold, Highlight, C(197, 137, 42));
            InactiveTab = Frame("Inactive tab", C(161, 137, 84),
                Outline, C(175, 128, 43), C(208, 171, 91),
                C(117, 87, 41));
            LampOn = Frame("Enabled indicator", C(93, 181, 54),
                Outline, Gold, Highlight, C(40, 104, 35));
            LampOff = Frame("Disabled indicator", C(124, 86, 65),
                Outline, Gold, C(183, 147, 86), C(92, 62, 44));
            // Enum.GetValues covers every member, so the indexer never misses a key.
            foreach (SoundGlyph glyph in Enum.GetValues(
                typeof(SoundGlyph))) icons[glyph] = Icon(glyph);
        }

        internal Sprite this[SoundGlyph glyph] => icons[glyph];

        private Sprite Frame(string name, Color32 fill,
            params Color32[] border)
        {
            var pixels = new Color32[24 * 24];
            // Clip the outside corners, then draw the border rings
            // from the outside in over the fill.
            for (int y = 0; y < 24; y++) for (int x = 0; x < 24; x++)
            {
                // Distance to the nearest edge picks the colour: for x=1, y=10 it is 1, so that
                // pixel takes border[1].
                int ring = Math.Min(Math.Min(x, 23 - x),
                    Math.Min(y, 23 - y));
                // Only pixels whose edge distances sum to less than 2 are clipped, so (0,0), (1,0)
                // and (0,1) at each corner turn transparent while (1,1) keeps border[1].
                bool corner = ((x < 2 || x >= 22) && (y < 2 || y >= 22)) &&
                    Math.Min(x, 23 - x) + Math.Min(y, 23 - y) < 2;
                pixels[y * 24 + x] = corner ?
                    new Color32(0, 0, 0, 0) :
                    ring < border.Length ? border[ring] : fill;
            }

            // The slice border spans every ring plus one fill pixel, so stretching the sprite
            // scales only the fill.
            return Make(name, pixels, 24, border.Length + 1);
        }

        private Sprite Icon(SoundGlyph glyph)
        {
            var pixels = new Color32[24 * 24];
            var mask = new bool[24 * 24];

            // Marks a w×h rectangle in the mask and silently drops any cells outside the 24×24
            // grid.
            void Box(int px, int py, int w, int h)
            {
                for (int y = py; y < py + h; y++) for (int x = px;
                    x < px + w; x++)
                    if (x >= 0 && x < 24 && y >= 0 && y < 24)
                        mask[y * 24 + x] = true;
            }

            // Stamps a 2×2 box at each step, so Line(14, 14, 1, 1, 7) fills the diagonal from
            // (14,14) to (21,21).
            void Line(int x, int y, int dx, int dy, int count)
            {
                for (int i = 0; i < count; i++)
                    Box(x + dx * i, y + dy * i, 2, 2);
            }

            switch (glyph)
            {
                case SoundGlyph.Wave:
                    Box(3, 9, 2, 6); Box(7, 5, 2, 14);
                    Box(11, 2, 3, 20); Box(16, 6, 2, 12);
                    Box(20, 10, 2, 4); break;
                case SoundGlyph.Bookmark:
                    Box(5, 3, 14, 14); Box(5, 17, 5, 4);
                    Box(14, 17, 5, 4); break;
                case SoundGlyph.Search:
                    Box(4, 3, 10, 2); Box(2, 5, 2, 8);
                    Box(14, 5, 2, 8); Box(4, 13, 10, 2);
                    Line(14, 14, 1, 1, 7); break;
                case SoundGlyph.Pause:
                    Box(5, 3, 5, 18); Box(14, 3, 5, 18); break;
                case SoundGlyph.Play:
                    // Column i starts one row lower and is two rows shorter than the column before
                    // it: height 18 at x=6 down to 2 at x=14, giving a right-pointing triangle.
                    for (int i = 0; i < 9; i++)
                        Box(6 + i, 3 + i, 1, 18 - i * 2); break;
                case SoundGlyph.Trash:
                    Box(5, 7, 14, 2); Box(8, 3, 8, 2);
                    Box(3, 5, 18, 2); Box(6, 9, 2, 11);
                    Box(16, 9, 2, 11); Box(8, 19, 8, 2);
                    Box(11, 9, 2, 9); break;
                case SoundGlyph.Copy:
                    Box(4, 3, 12, 2); Box(4, 5, 2, 13);
                    Box(8, 7, 13, 2); Box(8, 9, 2, 13);
                    Box(19, 9, 2, 13); Box(10, 20, 9, 2);
                    Box(12, 12, 5, 2); Box(12, 16, 5, 2); break;
                case SoundGlyph.Check:
                    Line(3, 11, 1, 1, 6); Line(9, 15, 1, -1, 12);
                    break;
                case SoundGlyph.Off:
                    Box(4, 10, 16, 4); break;
                case SoundGlyph.Close:
                    Line(4, 4, 1, 1, 15); Line(4, 18, 1, -1, 15);
                    break;
                case SoundGlyph.Up:
                    // Row i is 2+2i wide and centred on x 11–12, growing from 2 to 16 pixels;
                    // narrowest at the top, so it points up.
                    for (int i = 0; i < 8; i++)
                        Box(11 - i, 6 + i, 2 + i * 2, 1); break;
                case SoundGlyph.Down:
                    // Mirror of Up: rows shrink from 16 to 2 pixels going downward.
                    for (int i = 0; i < 8; i++)
                        Box(4 + i, 9 + i, 16 - i * 2, 1); break;
            }

            // One pixel of dark outline, transparent everywhere else.
            for (int x = 0; x < 24; x++) for (int y = 0; y < 24; y++)
            {
                bool nearby = false;
                // Scans the 3×3 neighbourhood around mask row y, column x, clamped at the edges.
                // Any set mask pixel there puts this pixel on the outline.
                for (int yy = Math.Max(0, y - 1);
                    yy <= Math.Min(23, y + 1); yy++) for (int xx =
                    Math.Max(0, x - 1); xx <= Math.Min(23, x + 1); xx++)
                    nearby |= mask[yy * 24 + xx];
                // Mask rows run top-down in drawing coordinates, but Texture2D rows start at the
                // bottom. Mask row y is therefore written to texture row 23 - y so glyphs appear
                // upright.
                pixels[(24 - y - 1) * 24 + x] = mask[y * 24 + x] ?
                    C(255, 235, 184) : nearby ? C(57, 34, 24) :
                    new Color32(0, 0, 0, 0);
            }

            // Icons use a zero border, so they scale as a whole rather than slicing.
            return Make(glyph.ToString(), pixels, 24, 0);
        }

        private Sprite Make(string name, Color32[] pixels, int size,
            int border)
        {
            // Point filtering, no mipmaps and clamped wrapping keep the pixel edges hard at any
            // scale.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32,
                false) {
                    name = "QuietCrafting." + name,
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
            texture.SetPixels32(pixels);
            // The second argument marks the texture non-readable, which frees its CPU-side copy,
            // so its pixels cannot be read back afterwards.
            texture.Apply(false, true);
            owned.Add(texture);

            // Uses a centred pivot and 100 pixels per unit; FullRect plus the equal border on all
            // sides lets a sliced Image stretch the frame.
            var sprite = Sprite.Create(texture,
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border,
                    border, border));
            sprite.name = texture.name;
            owned.Add(sprite);
            return sprite;
        }

        private static Color32 C(byte r, byte g, byte b) =>
            new Color32(r, g, b, 255);

        public void Dispose()
        {
            for (int i = owned.Count - 1; i >= 0; i--)
                if (owned[i]) UnityEngine.Object.Destroy(owned[i]);
            owned.Clear();
        }
    }

    // A native Button whose caption and icon shift down while pressed.
    public sealed class SoundMenuButton : Button
    {
        private RectTransform caption;
        private RectTransform icon;
        /// <summary>
        /// Offsets are always added to these saved baselines, not to the current position, so
        /// repeated repositioning never accumulates.
        /// </summary>
        private Vector2 captionPosition;
        private Vector2 iconPosition;
        private float captionOffsetY;
        private bool hasPressedFace;
        /// <summary>
        /// When set, the pressed offset holds regardless of pointer state, but only while
        /// hasPressedFace is also true.
        /// </summary>
        private bool latchedPressed;

        /// <summary>
        /// Takes the caption's current anchoredPosition as its baseline and applies the offset at
        /// once.
        /// </summary>
        internal void BindCaption(RectTransform value, float offsetY,
            RectTransform iconRect = null)
        {
            caption = value;
            captionPosition = value.anchoredPosition;
            captionOffsetY = offsetY;
            icon = iconRect;
            if (icon) iconPosition = icon.anchoredPosition;
            PositionCaption();
        }

        internal void SetPressedFace(bool available, bool latched)
        {
            hasPressedFace = available;
            latchedPressed = latched;
            PositionCaption();
        }

        internal void RefreshState()
        {
            // Replays the current state instantly, reapplying the base visuals and the caption
            // offset after SetPressedFace or other external changes.
            DoStateTransition(currentSelectionState, true);
        }

        protected override void DoStateTransition(SelectionState state,
            bool instant)
        {
            // Base handles colour and sprite transitions; the caption then follows every state the
            // Selectable enters.
            base.DoStateTransition(state, instant);
            PositionCaption();
        }

        private void PositionCaption()
        {
            // Returns before BindCaption has run, or once the caption object is destroyed.
            if (!caption) return;

            // Example: with offsetY 3 and the button pressed, the caption sits 1 unit above its
            // baseline and the icon 2 units below its own.
            float pressed = hasPressedFace && (latchedPressed ||
                currentSelectionState == SelectionState.Pressed) ?
                2f : 0f;
            caption.anchoredPosition = captionPosition + new Vector2(0f,
                captionOffsetY - pressed);
            if (icon) icon.anchoredPosition = iconPosition +
                new Vector2(0f, -pressed);
        }
    }
}
