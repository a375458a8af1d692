/*
 * Builds the window's IMGUI styles and one-pixel textures from a fixed palette and keeps them in
 * static fields for the drawing code. Ensure must run before any style or texture property is
 * read, since all of them are null until it has. It copies from GUI.skin, so the styles start from
 * whatever skin is current then. Destroy frees the textures and clears the ready flag, so the next
 * Ensure rebuilds everything. Several styles are copied from Button and Field, so their
 * construction order matters.
 */
using UnityEngine;

namespace PeldeBex.Althing
{
    /// <summary>The suite's look, built on the current IMGUI skin: one dark slate and one amber
    /// accent.</summary>
    internal static class Theme
    {
        /// <summary>
        /// Channels are 0 to 1 floats with alpha last; Back is slightly see-through at 0.97.
        /// </summary>
        public static readonly Color Back = new Color(0.075f, 0.082f, 0.094f, 0.97f);
        public static readonly Color Panel = new Color(0.108f, 0.118f, 0.135f, 1.0f);
        public static readonly Color Card = new Color(0.135f, 0.147f, 0.168f, 1.0f);
        public static readonly Color Raised = new Color(0.185f, 0.200f, 0.226f, 1.0f);
        public static readonly Color Line = new Color(0.220f, 0.235f, 0.265f, 1.0f);
        public static readonly Color Text = new Color(0.900f, 0.910f, 0.925f, 1.0f);
        public static readonly Color Muted = new Color(0.620f, 0.645f, 0.690f, 1.0f);
        public static readonly Color Accent = new Color(0.910f, 0.720f, 0.310f, 1.0f);
        /// <summary>
        /// The accent at 0.18 alpha, used as a faint tint for pending fields, pressed buttons and
        /// selected pills.
        /// </summary>
        public static readonly Color AccentDim = new Color(0.910f, 0.720f, 0.310f, 0.18f);
        public static readonly Color Error = new Color(0.930f, 0.450f, 0.400f, 1.0f);

        /// <summary>
        /// Public and mutable, set by Ensure; they stay null before it runs and keep pointing at
        /// destroyed textures after Destroy until the next Ensure.
        /// </summary>
        public static GUIStyle Window;
        public static GUIStyle Title;
        public static GUIStyle Tagline;
        public static GUIStyle Section;
        public static GUIStyle Key;
        public static GUIStyle MutedText;
        public static GUIStyle Source;
        public static GUIStyle ErrorText;
        public static GUIStyle Pending;
        public static GUIStyle Field;
        public static GUIStyle FieldPending;
        public static GUIStyle Button;
        public static GUIStyle ButtonAccent;
        public static GUIStyle Pill;
        public static GUIStyle PillOn;
        public static GUIStyle ModName;
        public static GUIStyle ModVersion;
        public static GUIStyle Group;
        public static GUIStyle Status;
        public static GUIStyle Note;
        public static GUIStyle DropdownOption;

        private static bool _ready;
        private static Texture2D _back;
        private static Texture2D _panel;
        private static Texture2D _card;
        private static Texture2D _raised;
        private static Texture2D _accentDim;
        private static Texture2D _line;
        private static Texture2D _accent;

        public static void Ensure()
        {
            // Checking _back as well as _ready rebuilds when the textures are gone; Unity's
            // overloaded equality makes a destroyed texture compare equal to null.
            if (_ready && _back != null) return;

            _back = Solid(Back);
            _panel = Solid(Panel);
            _card = Solid(Card);
            _raised = Solid(Raised);
            _accentDim = Solid(AccentDim);
            _line = Solid(Line);
            _accent = Solid(Accent);

            GUISkin skin = GUI.skin;
            Window = new GUIStyle(skin.window) { padding = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0) };
            SetBackground(Window, _back);

            Title = Label(skin, 22, FontStyle.Bold, Accent);
            Tagline = Label(skin, 13, FontStyle.Italic, Muted);
            Section = Label(skin, 15, FontStyle.Bold, Accent);
            Key = Label(skin, 14, FontStyle.Bold, Text);
            MutedText = Label(skin, 12, FontStyle.Normal, Muted);
            MutedText.wordWrap = true;
            Note = Label(skin, 13, FontStyle.Normal, Muted);
            Note.wordWrap = true;
            Source = Label(skin, 11, FontStyle.Normal, Accent);
            ErrorText = Label(skin, 12, FontStyle.Normal, Error);
            ErrorText.wordWrap = true;
            Pending = Label(skin, 11, FontStyle.Italic, Accent);
            Status = Label(skin, 12, FontStyle.Normal, Muted);
            Status.clipping = TextClipping.Clip;

            ModName = Label(skin, 14, FontStyle.Bold, Text);
            ModVersion = Label(skin, 11, FontStyle.Normal, Muted);
            Title.wordWrap = false;
            Tagline.wordWrap = false;
            ModName.wordWrap = false;
            ModName.clipping = TextClipping.Clip;
            ModVersion.wordWrap = false;
            ModVersion.clipping = TextClipping.Clip;
            Group = Label(skin, 11, FontStyle.Bold, Muted);

            Field = new GUIStyle(skin.textField) { fontSize = 14, padding = new RectOffset(8, 8, 5, 5), alignment = TextAnchor.MiddleLeft };
            Field.normal.textColor = Text;
            Field.focused.textColor = Text;
            Field.hover.textColor = Text;
            SetBackground(Field, _raised);
            // Copied after Field is complete, so it keeps the font, padding and text colours, and
            // only its background changes to the dim accent.
            FieldPending = new GUIStyle(Field);
            SetBackground(FieldPending, _accentDim);

            Button = new GUIStyle(skin.button) { fontSize = 13, padding = new RectOffset(10, 10, 4, 4), alignment = TextAnchor.MiddleCenter };
            Button.normal.textColor = Text;
            Button.hover.textColor = Text;
            Button.active.textColor = Accent;
            Button.focused.textColor = Text;
            SetBackground(Button, _raised);
            // These lines come after SetBackground, which filled every state with the raised
            // texture, so hover and press still differ; a hovered button, for example, draws the
            // line colour.
            Button.hover.background = _line;
            Button.active.background = _accentDim;

            // Copies made below inherit Button's font size, padding, colours and backgrounds, so
            // any change to Button above reaches them too.
            ButtonAccent = new GUIStyle(Button);
            ButtonAccent.normal.textColor = Accent;
            ButtonAccent.hover.textColor = Accent;

            DropdownOption = new GUIStyle(Button) { alignment = TextAnchor.MiddleLeft };
            // SetBackground replaces the inherited hover and active textures with the card colour,
            // and hover is then lifted to the raised colour.
            SetBackground(DropdownOption, _card);
            DropdownOption.hover.background = _raised;

            Pill = new GUIStyle(Button) { fontSize = 11, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0) };
            Pill.normal.textColor = Muted;
            Pill.hover.textColor = Text;
            PillOn = new GUIStyle(Pill);
            SetBackground(PillOn, _accentDim);
            PillOn.hover.background = _accentDim;
            PillOn.normal.textColor = Accent;
            PillOn.hover.textColor = Accent;

            _ready = true;
        }

        public static void Destroy()
        {
            // Each texture is destroyed explicitly because HideAndDontSave keeps it out of normal
            // unloading; nulls are skipped when Ensure never ran.
            foreach (Texture2D texture in new[] { _back, _panel, _card, _raised, _accentDim, _line, _accent })
            {
                if (texture != null) Object.Destroy(texture);
            }
            _accent = null;
            _line = null;
            _accentDim = null;
            _raised = null;
            _card = null;
            _panel = null;
            _back = null;
            _ready = false;
        }

        /// <summary>
        /// Null before Ensure and after Destroy.
        /// </summary>
        public static Texture2D PanelTexture { get { return _panel; } }
        public static Texture2D CardTexture { get { return _card; } }
        public static Texture2D RaisedTexture { get { return _raised; } }
        public static Texture2D AccentDimTexture { get { return _accentDim; } }
        public static Texture2D LineTexture { get { return _line; } }
        public static Texture2D AccentTexture { get { return _accent; } }

        private static GUIStyle Label(GUISkin skin, int size, FontStyle style, Color color)
        {
            // Rich text is off, so tags in setting text draw as typed; the nested initializer sets
            // the colour on the copied normal state.
            return new GUIStyle(skin.label) { fontSize = size, fontStyle = style, richText = false, alignment = TextAnchor.MiddleLeft, normal = { textColor = color } };
        }

        private static void SetBackground(GUIStyle style, Texture2D texture)
        {
            // All eight states get the same texture, so the style keeps none of the copied skin's
            // images when hovered, pressed, focused or toggled on.
            style.normal.background = texture;
            style.hover.background = texture;
            style.active.background = texture;
            style.focused.background = texture;
            style.onNormal.background = texture;
            style.onHover.background = texture;
            style.onActive.background = texture;
            style.onFocused.background = texture;
        }

        private static Texture2D Solid(Color color)
        {
            // One pixel with no mipmaps; a style stretches it over its rect, so the whole area
            // takes this colour.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene saving and
            // unloading, which is why Destroy frees it.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }
}
