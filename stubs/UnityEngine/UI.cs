// Stand-in for the game engine's UI: text measured by its visible characters, images, buttons.
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Start() { }
    }

    public class PointerEventData { }
}

namespace UnityEngine
{
    public class TextGenerationSettings
    {
        public int fontSize;
        public Vector2 generationExtents;
    }

    public class TextGenerator
    {
        const string RichTag = @"</?(size|color|b|i)(=[^>]*)?>";
        static readonly Regex Tag = new Regex(@"\G" + RichTag);

        public int characterCountVisible { get; private set; }

        /// <summary>
        /// Counts the characters that fit in the extents, line by line; tags fit and take no room.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            int lines = Math.Max(1, (int)(settings.generationExtents.y / settings.fontSize));
            int line = 1, count = 0;
            float x = 0;
            for (int i = 0; i < str.Length; i++)
            {
                var tag = Tag.Match(str, i);
                if (tag.Success)
                {
                    count += tag.Length;
                    i += tag.Length - 1;
                    continue;
                }
                float w = UI.Text.CharWidth(str[i], settings.fontSize);
                if (str[i] == '\n' || x + w > settings.generationExtents.x)
                {
                    if (++line > lines) break;
                    x = 0;
                }
                x += w;
                count++;
            }
            characterCountVisible = count;
            // This stub always returns true, whereas Unity returns false when the text cannot be
            // generated.
            return true;
        }

        internal static string Visible(string s) => Regex.Replace(s ?? "", RichTag, "");
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;

        /// <summary>
        /// Widths here are fixed: half the font size below 0x80, the full size above it and zero
        /// for a newline. Unity measures each glyph of the font instead, and both preferredWidth
        /// and Populate rely on these stub widths.
        /// </summary>
        internal static float CharWidth(char c, int size) => c == '\n' ? 0 : c < 0x80 ? size * 0.5f : size;

        /// <summary>The width of the visible characters at the font size.</summary>
        public float preferredWidth
        {
            get
            {
                float w = 0;
                foreach (char c in TextGenerator.Visible(text)) w += CharWidth(c, fontSize);
                return w;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
            => new TextGenerationSettings { fontSize = fontSize, generationExtents = extents };
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1;
    }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; }
        /// <summary>
        /// Both handlers do nothing here, while Unity's Selectable updates its pressed state on
        /// them.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public class Button : Selectable { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>The scene opens at the end of the frame.</summary>
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
        public static Scene GetActiveScene() => new Scene { name = Engine.sceneName };
    }
}
