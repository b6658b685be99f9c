/*
 * Shows the stage-start cutin. Show plays the Show animation, hides all three title and stage
 * objects, and enables only the pair that matches the current stage name. A name other than
 * Stage1, Stage2 or Stage3 leaves all six hidden.
 */
using UnityEngine;

namespace Syrilia.PelteVio
{
    public class StartCutin : MonoBehaviour
    {
        public Animator anim;
        public GameObject TitleStage1;
        public GameObject TitleStage2;
        public GameObject TitleStage3;
        public GameObject Stage1;
        public GameObject Stage2;
        public GameObject Stage3;

        public void Show()
        {
            anim.Play("Show", 0, 0);
            // Everything is hidden first so that only the current stage's pair stays on when Show
            // is called more than once.
            TitleStage1.SetActive(false);
            TitleStage2.SetActive(false);
            TitleStage3.SetActive(false);
            Stage1.SetActive(false);
            Stage2.SetActive(false);
            Stage3.SetActive(false);

            if (GameManager.instance.StageName == "Stage1")
            {
                TitleStage1.SetActive(true);
                Stage1.SetActive(true);
            }
            else if (GameManager.instance.StageName == "Stage2")
            {
                TitleStage2.SetActive(true);
                Stage2.SetActive(true);
            }
            else if (GameManager.instance.StageName == "Stage3")
            {
                TitleStage3.SetActive(true);
                Stage3.SetActive(true);
            }
        }
    }
}
