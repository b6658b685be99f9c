/*
 * Displays one chosen phrase as a colored chip. SetString puts the text on a single line, sizes
 * the chip to the text width plus 40 units of padding, and tints the chip and its connector lines
 * with the theme color, which it keeps for GetThemeColor. SaidPhraseArea compares that color
 * between neighbors to decide which of the four connector lines, hidden in Awake, each chip shows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Syrilia.PelteVio
{
    public class SaidPhrase : MonoBehaviour
    {
        public Text Text_Message;
        public Text Text_Type;
        public Image[] LineColor;
        public GameObject LineLeft;
        public GameObject LineRight;
        public GameObject LineLeftLong;
        public GameObject LineRightLong;

        private Color ThemeColor;

        public void Awake()
        {
            LineLeft.SetActive(false);
            LineRight.SetActive(false);
            LineLeftLong.SetActive(false);
            LineRightLong.SetActive(false);
        }

        public void Start()
        {
            Text_Type.gameObject.SetActive(GameManager.instance.ShowDebugType);
        }

        public void SetString(DataManager.SinglePhrase _phrase, Color _color)
        {
            string message = GameManager.replaceFontSize(_phrase.Phrase, 90);
            // Newlines are removed so the phrase sits on the chip's single line before its width
            // is measured.
            message = message.Replace("\n", "");
            Text_Message.text = message;

            Text_Type.text = (_phrase.Common == true ? "尺稼ぎ" : "役");

            // Only the width follows the text; the height from the prefab is kept.
            GetComponent<RectTransform>().sizeDelta = new Vector2(Text_Message.preferredWidth + 40, GetComponent<RectTransform>().sizeDelta.y);

            for (int i = 0; i < LineColor.Length; i++)
            {
                LineColor[i].color = _color;
            }

            GetComponent<Image>().color = _color;
            ThemeColor = _color;
        }

        public Color GetThemeColor()
        {
            return ThemeColor;
        }

        public void ShowLineLeft(bool show)
        {
            LineLeft.SetActive(show);
        }

        public void ShowLineRight(bool show)
        {
            LineRight.SetActive(show);
        }

        public void ShowLineLeftLong(bool show)
        {
            LineLeftLong.SetActive(show);
        }

        public void ShowLineRightLong(bool show)
        {
            LineRightLong.SetActive(show);
        }
    }
}
