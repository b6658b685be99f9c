/*
 * Holds the queue of phrases chosen but not yet spoken and lays them out as chips in rows.
 * CreateSaidPhrase appends a chip and slides it in from the right, Say removes the oldest, plays
 * its voice and relays the rest with animation, and ResetSaid clears everything. UpdatePosition
 * wraps chips into at most three visible rows, hides the rest behind a +N counter, links neighbors
 * that share a theme color, and moves the whole area up as rows are added.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Syrilia.PelteVio
{
    public class SaidPhraseArea : MonoBehaviour
    {
        public Canvas SceneCanvas;

        ///<summary>これを動かすと表示位置が上下する</summary>
        public Mover SaidAreaMover;
        public GameObject SaidArea;
        public GameObject SaidAreaTemp;
        public GameObject Bg;
        public GameObject SaidAreaWrap;

        /// <summary>
        /// Parallel lists: entry i in each is the same phrase and its chip, so every add and remove
        /// touches both.
        /// </summary>
        private List<DataManager.SinglePhrase> selectedPhrases = new List<DataManager.SinglePhrase>();
        private List<SaidPhrase> selectedPhrasesSaid = new List<SaidPhrase>();
        private float _defaultY;

        /// <summary>
        /// Size of SaidArea as set in the scene, read before Start narrows its width; that original
        /// width is also where a new chip starts before sliding in.
        /// </summary>
        private Vector2 _areaSize;

        private float _rowHeight = 70;

        public GameObject AddObj;
        public Text AddText;

        private void Start()
        {
            AddObj.SetActive(false);

            _areaSize = SaidArea.GetComponent<RectTransform>().sizeDelta;
            // The layout width is the wrap width minus 120.
            SaidArea.GetComponent<RectTransform>().sizeDelta = new Vector2(SaidAreaWrap.
                GetComponent<RectTransform>().sizeDelta.x - 120, _areaSize.y);

            // Resting Y of the mover with a single row; UpdatePosition raises it by the height of
            // the extra rows.
            _defaultY = SaidAreaMover.GetComponent<RectTransform>().anchoredPosition.y;

            Bg.GetComponent<RectTransform>().sizeDelta = new Vector2(SaidAreaWrap.
                GetComponent<RectTransform>().sizeDelta.x + 30, _rowHeight);
        }

        public int GetSaidCount() {
            return selectedPhrasesSaid.Count;
        }

        public SaidPhrase CreateSaidPhrase(DataManager.SinglePhrase phrase, Color color)
        {
            // Each chip is a fresh instance of the Resources prefab, parented to SaidArea so
            // ResetSaid can destroy it by walking the children.
            GameObject obj = Instantiate((GameObject)Resources.Load("Prefabs/SaidPhrase"), Vector3.zero, Quaternion.identity, SaidArea.transform);

            SaidPhrase com = obj.GetComponent<SaidPhrase>();
            com.SetString(phrase, color);

            selectedPhrases.Add(phrase);
            selectedPhrasesSaid.Add(com);

            // Without animation, only the newest chip slides in; the others snap to their slots.
            UpdatePosition(false);

            return com;
        }

        public void UpdatePosition(bool animation = true)
        {
            // Chips run left to right with a 16 unit gap, each row sits 70 units below the
            // previous one, and all chips are offset 10 units down from the row origin.
            float spacing = 10;

            float x = 0;
            float y = 0;
            int rowCount = 0;
            int hiddenCount = 0;

            int index = 0;
            foreach (SaidPhrase p in selectedPhrasesSaid)
            {
                bool isNewLine = false;

                p.gameObject.SetActive(true);

                if (animation)
                {
                    p.gameObject.GetComponent<Mover>().MoveTo(new Vector2(x, y - spacing));
                }
                else
                {
                    if (index == selectedPhrasesSaid.Count - 1)
                    {
                        p.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(_areaSize.x, y - spacing);

                        p.gameObject.GetComponent<Mover>().MoveTo(new Vector2(x, y - spacing));
                    }
                    else
                    {
                        p.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y - spacing);
                    }
                }

                // The chip is first placed at the current x and, if its right edge would pass the
                // area width, placed again at the start of the next row. Only the first two wraps
                // lower y. From the third wrap on, rowCount reaches 3 and every later chip is
                // hidden and counted. With an area 600 wide and chips 250 wide, two chips fit per
                // row, so six show in three rows and a seventh adds +1.
                if (x + p.gameObject.GetComponent<RectTransform>().sizeDelta.x > SaidArea.GetComponent<RectTransform>().sizeDelta.x)
                {
                    x = 0;
                    if (rowCount < 2)
                    {
                        y -= _rowHeight;
                    }
                    rowCount++;
                    isNewLine = true;

                    if (animation)
                    {
                        p.gameObject.GetComponent<Mover>().MoveTo(new Vector2(x, y - spacing));
                    }
                    else
                    {
                        if (index == selectedPhrasesSaid.Count - 1)
                        {
                            p.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(_areaSize.x, y - spacing);

                            p.gameObject.GetComponent<Mover>().MoveTo(new Vector2(x, y - spacing));
                        }
                        else
                        {
                            p.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y - spacing);
                        }
                    }
                }

                x += p.gameObject.GetComponent<RectTransform>().sizeDelta.x + 16;

                if (rowCount >= 3)
                {
                    p.gameObject.SetActive(false);
                    hiddenCount++;
                }

                // All connector lines are reset first, so a chip that lost a same-colored neighbor
                // after Say shows none.
                p.ShowLineRight(false);
                p.ShowLineLeft(false);
                p.ShowLineRightLong(false);
                p.ShowLineLeftLong(false);

                // Chips with the same theme color are linked. When a chip opens a new row, long
                // lines are shown on it and on the previous chip, which ends the row above.
                if ((index + 1) < selectedPhrases.Count && selectedPhrasesSaid[index].GetThemeColor() == selectedPhrasesSaid[index + 1].GetThemeColor())
                {
                    p.ShowLineRight(true);
                }

                if (index > 0 && selectedPhrasesSaid[index].GetThemeColor() == selectedPhrasesSaid[index - 1].GetThemeColor())
                {
                    p.ShowLineLeft(true);

                    if (isNewLine)
                    {
                        p.ShowLineLeftLong(true);
                        selectedPhrasesSaid[index - 1].ShowLineRightLong(true);
                    }
                }

                index++;
            }

            // After the loop, -y is the height of the rows below the first. With three rows y is
            // -140, so the area gets height 140 and the background 210. The +N label sits at the
            // background's bottom, and the mover goes to the default Y plus 140.
            SaidArea.GetComponent<RectTransform>().sizeDelta = new Vector2(SaidArea.GetComponent<RectTransform>().sizeDelta.x, -y);
            Bg.GetComponent<RectTransform>().sizeDelta = new Vector2(Bg.GetComponent<RectTransform>().sizeDelta.x, -y + _rowHeight);
            AddObj.GetComponent<RectTransform>().anchoredPosition = new Vector2(AddObj.GetComponent<RectTransform>().anchoredPosition.x, -Bg.GetComponent<RectTransform>().sizeDelta.y);

            SaidAreaMover.MoveTo(new Vector2(SaidAreaMover.GetComponent<RectTransform>().anchoredPosition.x, _defaultY - y));

            if(hiddenCount == 0) {
                AddObj.SetActive(false);
            }
            else {
                AddObj.SetActive(true);
                AddText.text = string.Format("+{0}", hiddenCount);
            }
        }

        public List<DataManager.SinglePhrase> GetSelectedPhrases()
        {
            // Returns the internal list itself, so changes made by the caller affect the queue.
            return selectedPhrases;
        }

        public void ResetSaid()
        {
            // Destroys every child of SaidArea, not only the chips tracked in the lists.
            foreach (Transform n in SaidArea.transform)
            {
                Destroy(n.gameObject);
            }
            selectedPhrases.Clear();
            selectedPhrasesSaid.Clear();

            Vector2 pos = new Vector2(0, _defaultY);

            // Unlike UpdatePosition, this also puts the mover's x back to 0.
            SaidAreaMover.MoveTo(pos);

            Bg.GetComponent<RectTransform>().sizeDelta = new Vector2(Bg.GetComponent<RectTransform>().sizeDelta.x, _rowHeight);
        }

        public DataManager.SinglePhrase Say()
        {
            // First in, first out: returns the oldest phrase, or null when none are queued.
            if (selectedPhrases.Count == 0)
            {
                return null;
            }
            DataManager.SinglePhrase p = selectedPhrases[0];

            selectedPhrases.RemoveAt(0);

            // The chip leaves the list before the relayout; Unity's Destroy takes effect later in
            // the frame.
            Destroy(selectedPhrasesSaid[0].gameObject);
            selectedPhrasesSaid.RemoveAt(0);

            UpdatePosition();

            // A voice plays only when the phrase has a voice id and voice playback is enabled.
            if (!string.IsNullOrEmpty(p.VoiceId) && GameManager.instance.PlayVoice) {
                SoundManager.instance.PlayVoice(p.VoiceId);
            }
            return p;
        }
    }
}
