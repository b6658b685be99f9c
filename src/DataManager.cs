/*
 * Holds the game's master data and a precomputed clear-score table in one object that persists
 * across scenes. Awake keeps the first instance as the static instance, builds the score table and
 * marks the object to survive scene loads. GetCommonMasterData reads a JSON text asset from
 * Resources into _CommonMaster. The phrase and intro lookups all scan that master, so it must be
 * loaded before they are called. GetPhraseCount and GetPhraseString both call GetPhrases to select
 * one stage's list, then filter it by Id.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.Networking;

namespace Syrilia.PelteVio
{
    public class DataManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; other objects reach the master data and clear scores through
        /// this field.
        /// </summary>
        public static DataManager instance;

        /// <summary>
        /// One phrase entry from the master JSON. Entries that share an Id form one group, and Pos
        /// is the 1-based slot within that group, which GetPhraseString turns into an array index.
        /// </summary>
        [System.Serializable]
        public class SinglePhrase
        {
            public string Phrase;
            public bool Common;
            public string Theme;
            public int Id;
            public int Pos;
            /// <summary>
            /// Stays empty when the JSON omits the key; SoundManager.PlayVoice returns null for an
            /// empty name.
            /// </summary>
            public string VoiceId = "";
        }

        [System.Serializable]
        public class SingleStagePhrases
        {
            public string StageName;
            public SinglePhrase[] Phrases;
        }

        /// <summary>
        /// The intro lookups match on both StageName and Term, so one stage can carry different
        /// intro text for each term.
        /// </summary>
        [System.Serializable]
        public class IntroPhrases
        {
            public string StageName;
            public string[] Phrases;
            public int Term;
        }

        [System.Serializable]
        public class CommonParam
        {
            public int TimeLimit;       //制限時間
            public int ScoreRankS;      //スコアランクS
            public int ScoreRankA;      //スコアランクA
            public int ScoreRankB;      //スコアランクB
            public int ScoreRankC;      //スコアランクC
            public SingleResultString[] ResultString;       //リザルト画面メッセージ

            public float SpeedDefault;      //ベース速度
            public int SpeedUpCount;        //速度アップ間隔
            public float SpeedUp;           //速度アップ倍率
            public float SpeedMax;          //最高速度
            public int SpeakScoreYaku;      //会話力の倍率/加算
            public int SpeakScoreShaku;     //接着力の倍率/加算
            public int ScoreYaku;           //役の得点倍率/加算
            public int ScoreShaku;          //釈の得点倍率/加算
            public float ScoreOrder;        //オーダー得点倍率（※役釈得点とオーダー得点を足して計算、それを加算）
            public float ScoreCombo;        //コンボ得点倍率（※役釈得点とコンボ得点を掛け算、それを加算）

            public int Recover4;        //回復4個
            public int Recover3;        //回復3個
            public int Recover2;        //回復2個
        }

        [System.Serializable]
        public class SingleResultString
        {
            public int Score;
            public string Message;
        }

        /// <summary>
        /// Keeps its Inspector value until SetCommonMasterFromJson replaces the whole object.
        /// </summary>
        public CommonMaster _CommonMaster;          //共通マスター

        [System.Serializable]
        public class CommonMaster
        {
            public SingleStagePhrases[] StagePhrases;       //ステージフレーズ
            public IntroPhrases[] IntroPhrases;             //序文
            public CommonParam CommonParams;              //インゲームを触るパラメータ
        }

        public enum GamepadBtn      //コントローラのボタン
        {
            PAD_A, PAD_B, PAD_X, PAD_Y,
        }

        public enum JudgeType       //判定
        {
            Miss, Bad, Ok, Good, Great, Perfect,
        }

        public enum PhraseType       //フレーズの種類(やくしゃく)
        {
            None, Josetsu, Tenkai, Setsuzoku, Ketsuron, Hanten,Iminashi,
        }

        /// <summary>
        /// Gives the Japanese display label for each enum member. An int cast to PhraseType outside
        /// the declared members falls to the default branch and returns an empty string.
        /// </summary>
        public static string GetStringFromPhraseType(PhraseType type)//フレーズタイプを文字列に
        {
            switch (type)
            {
                case PhraseType.None: return "未設定";
                case PhraseType.Josetsu:return "序説";
                case PhraseType.Tenkai:return "展開";
                case PhraseType.Setsuzoku:return "接続";
                case PhraseType.Ketsuron:return "結論";
                case PhraseType.Hanten:return "反転";
                case PhraseType.Iminashi:return "意味なし";
                default:return "";
            }
        }

        /// <summary>
        /// The first instance becomes the singleton, fills ClearScoreList once and persists across
        /// scenes. Any later copy destroys its own GameObject, so the table is never rebuilt.
        /// </summary>
        void Awake()
        {
            if (instance == null)
            {
                instance = this;
                createClearScore();
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        // =================================================
        // 関数
        // =================================================
        //コールバック系____________________________________________________________________________
        public void GetCommonMasterData(Action onSuccess, Action<string> onError)
        {
            // Reads the MasterData/Common text asset synchronously and stores it through the
            // static instance rather than through this object. onSuccess therefore runs before the
            // method returns.
            instance.SetCommonMasterFromJson(Resources.Load<TextAsset>("MasterData/Common").ToString());
            onSuccess.Invoke();
        }

        public void SetCommonMasterFromJson(string json)        //Jsonからデータを変換
        {
            // JsonUtility matches JSON keys to the public field names of CommonMaster and its
            // nested classes, so keys must match those names exactly. The previous master is
            // discarded.
            _CommonMaster = JsonUtility.FromJson<CommonMaster>(json);
        }

        /// <summary>
        /// This is a coroutine and must be run with StartCoroutine. It yields until the GET request
        /// finishes, then passes either a message containing MasterName and the error text to
        /// onError, or the response body to onCompleted.
        /// </summary>
        IEnumerator LoadMaster(string MasterName,string url, Action<string> onError ,Action<string> onCompleted)        //URLを指定してマスターを取得
        {
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                yield return request.SendWebRequest();
                // Network failures and HTTP error statuses take the same branch. onError may be
                // null, but onCompleted is invoked directly, so callers must supply it.
                if (request.isNetworkError || request.isHttpError)
                {
                    CommonUtils.Log(request.error);
                    if (onError != null)
                    {
                        onError("ロードに失敗しました。(" + MasterName + ")\n" + request.error);
                    }
                }
                else
                {
                    onCompleted(request.downloadHandler.text);
                }
            }
        }

        //処理系____________________________________________________________________________
        

        public SinglePhrase[] GetPhrases(string StageName)        //ステージ名を指定してフレーズを取得
        {
            // Returns the first stage whose name matches exactly, so later entries with a
            // duplicate name are never reached. When nothing matches, it logs an error and returns
            // null.
            foreach (var Stage in _CommonMaster.StagePhrases)
            {
                if(Stage.StageName == StageName)
                {
                    return Stage.Phrases;
                }
            }
            Debug.LogError("StagePhraseが見つかりません！");
            return null;
        }

        public bool IsIntroPhraseExist(string stageName,int term)        //序文があるか
        {
            // Uses the same match rule as GetIntroPhrase, so this returns true exactly when
            // GetIntroPhrase would find an entry.
            foreach (var intro in _CommonMaster.IntroPhrases)
            {
                if(intro.StageName == stageName && intro.Term == term)
                {
                    return true;
                }
            }
            return false;
        }

        public string[] GetIntroPhrase(string stageName, int term)
        {
            foreach (var intro in _CommonMaster.IntroPhrases)
            {
                if (intro.StageName == stageName &&intro.Term == term)
                {
                    return intro.Phrases;
                }
            }
            return null;
        }

        /// <summary>
        /// The result is the largest Pos among phrases with this Id, or -1 when none match. For
        /// example, Id 3 entries at Pos 1, 2 and 4 give 4.
        /// </summary>
        public int GetPhraseCount(string StageName,int YakuId)//フレーズの数を取得
        {
            int count = -1;
            SinglePhrase[] Stage = GetPhrases(StageName);
            foreach (var phrase in Stage)
            {
                if (phrase.Id == YakuId)
                {
                    if(count < phrase.Pos)
                    count = phrase.Pos;
                }
            }
            return count;
        }

        public string[] GetPhraseString(string StageName, int YakuId)//フレーズの文字列を取得
        {
            // Has exactly four slots: Pos 1 to 4 fill indexes 0 to 3, and slots with no phrase
            // stay null. A Pos outside 1 to 4 throws IndexOutOfRangeException.
            string[] phraselist = new string[4];
            SinglePhrase[] Stage = GetPhrases(StageName);
            foreach (var phrase in Stage)
            {
                if (phrase.Id == YakuId)
                {
                    phraselist[phrase.Pos - 1] = phrase.Phrase;
                }
            }
            return phraselist;
        }

        /// <summary>
        /// Holds 100 rows of three ascending thresholds, built once in Awake. Row i steps by 100000
        /// + 50000 * i.
        /// </summary>
        List<List<int>> ClearScoreList = new List<List<int>>();
        void createClearScore() {
            ClearScoreList.Clear();
            // value carries over from row to row, so every entry is larger than the one before it.
            // Row 0 is 100000, 200000, 300000. add then becomes 150000, so row 1 is 450000,
            // 600000, 750000, and row 2 steps by 200000 to 950000, 1150000, 1350000.
            int value = 0;
            int add = 100000;
            for (int i = 0; i < 100; i++) {
                List<int> score = new List<int>();
                for (int j = 0; j < 3; j++)
                {
                    value += add;
                    score.Add(value);
                }
                add += 50000;
                ClearScoreList.Add(score);
            }
        }
        /// <summary>
        /// _special picks one of the three thresholds and must be 0 to 2. _repeat 0 to 99 reads its
        /// row directly, and a negative value throws. From 100 up, the row 99 value (762400000,
        /// 767450000 or 772500000) is reused plus 100000 per repeat. For example, _repeat 100 with
        /// _special 0 gives 762400000 + 10000000 = 772400000.
        /// </summary>
        public int GetClearScore(int _repeat,int _special) {
            
            if (_repeat >= 100) {
                return ClearScoreList[99][_special]+100000*_repeat;
            }
            else {
                return ClearScoreList[_repeat][_special];
            }
        }
    }
}
