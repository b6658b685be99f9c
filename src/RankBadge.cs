/*
 * Shows a single rank badge for a score. Awake hides all four badges, and Show activates the first
 * one whose threshold from the common parameters the score meets, checking S, then A, then B, with
 * C as the fallback.
 */
using UnityEngine;

namespace Syrilia.PelteVio
{
    /// <summary>
    /// ランクバッジ
    /// </summary>
    public class RankBadge : MonoBehaviour
    {

        public GameObject Rank_S;
        public GameObject Rank_A;
        public GameObject Rank_B;
        public GameObject Rank_C;

        private void Awake() {
            Rank_S.SetActive(false);
            Rank_A.SetActive(false);
            Rank_B.SetActive(false);
            Rank_C.SetActive(false);
        }

        public void Show(int score) {
            // Show only activates a badge and never hides one, so it relies on Awake having
            // cleared all four.
            if (score >= DataManager.instance._CommonMaster.CommonParams.ScoreRankS) {
                Rank_S.SetActive(true);
            }
            else if (score >= DataManager.instance._CommonMaster.CommonParams.ScoreRankA) {
                Rank_A.SetActive(true);
            }
            else if (score >= DataManager.instance._CommonMaster.CommonParams.ScoreRankB) {
                Rank_B.SetActive(true);
            }
            else {
                Rank_C.SetActive(true);
            }
        }
    }
}
