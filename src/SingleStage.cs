/*
 * Displays one stage entry: SetStage loads the background and character sprites for a stage number
 * from Resources and puts them on the two Image components, and SetVisible shows or hides the
 * whole object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Syrilia.PelteVio
{
    public class SingleStage : MonoBehaviour
    {
        public Image Bg;    // 舞台背景
        public Image Chara; // キャラクターアイコン

        public Sprite BgSprite;   // 舞台背景用Sprite
        public Sprite CharaSprite;// キャラクターアイコン用Sprite

        // 舞台の設定
        // 引数で受け取ったステージ番号のスプライトを読み込み、それぞれBgとCharaにセット
        public void SetStage(int stage)
        {
            // For example, stage 2 loads select_stage2 here and chara_Stage2 below.
            BgSprite = Resources.Load<Sprite>($"Images/UI/Select/select_stage{stage}");    // ステージ背景
            Bg.sprite = BgSprite;   // 背景設定
            CharaSprite = Resources.Load<Sprite>($"Images/Chara/chara_Stage{stage}");      // キャラアイコン
            Chara.sprite = CharaSprite;// キャラアイコン設定
        }

        // 表示切り替え
        public void SetVisible(bool visible)
        {
            // 引数のビジブルをgameObjectにセット
            gameObject.SetActive(visible);
        }
    }
}
