/*
 * Plays background music, sound effects and voice clips through AudioSources that one persistent
 * object adds to itself. Awake loads every clip under Resources Audio/SE, Audio/BGM and
 * Audio/Voice and indexes each set by clip name. Music uses one looping source. Effects and voices
 * each get a pool of sixteen sources, and each pooled source is paired with a reusable Handle
 * whose volume the fades adjust. Update reapplies mute and volume every frame and counts frames,
 * so a clip requested twice in one frame plays once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syrilia.PelteVio {
    /// <summary>
    /// 音量を管理するクラス
    /// </summary>
    [System.Serializable]
    public class SoundVolume{
        /// <summary>
        /// Update multiplies bgm and se into the source volumes every frame; voices also use se.
        /// </summary>
        public float bgm = 1f;                          // BGMの音量
        public float se = 1f;                           // SEの音量
        public bool mute = false;                       // 消音
        
        /// <summary>
        /// Restores the same values as the field initializers.
        /// </summary>
        public void Reset()
        {
            this.bgm = 1f;
            this.se = 1f;
            this.mute = false;
        }
    }

    /// <summary>
    /// サウンドマネージャ
    /// </summary>
    public class SoundManager : MonoBehaviour {
        /// <summary>
        /// インスタンス
        /// </summary>
        public static SoundManager instance;

        /// <summary>
        /// サウンドファイル格納場所
        /// </summary>
        AudioClip[] seClips;
        /// <summary>
        /// Filled in Awake. The index dictionaries map clip names to positions in these arrays, and
        /// the int overloads of PlayBgm, PlaySe and PlayVoice take those positions.
        /// </summary>
        AudioClip[] bgmClips;
        AudioClip[] voiceClips;

        /// <summary>
        /// 【BGM】名前ファイル管理
        /// </summary>
        [Header("BGM")]
        [SerializeField, Tooltip("タイトルのBGM")]
        public string BGM_TITLE = "audiostock_143461";
        /// <summary>
        /// PlayBgm(string) reads the dictionary directly, so each BGM name here must match a clip
        /// file under Audio/BGM or the call throws. Inspector values replace these initializers.
        /// </summary>
        [SerializeField, Tooltip("Stage1")]
        public string BGM_STAGE1 = "audiostock_859818";
        [SerializeField, Tooltip("Stage2")]
        public string BGM_STAGE2 = "audiostock_861264";
        [SerializeField, Tooltip("Stage3")]
        public string BGM_STAGE3 = "audiostock_872909";

        /// <summary>
        /// 【SE】名前ファイル管理
        /// </summary>
        [Header("共通SE")]
        [SerializeField, Tooltip("決定音")]
        public string SE_DECIDE = "Equip_7";
        /// <summary>
        /// SE names go through GetSeIndex, so a name with no clip under Audio/SE only logs a
        /// warning and plays nothing.
        /// </summary>
        [SerializeField, Tooltip("キャンセル音")]
        public string SE_CANCEL = "Equipment_Select_6";
        [SerializeField, Tooltip("カーソル移動音")]
        public string SE_SELECT = "Gun_Trigger_Highlight_3";

        /// <summary>
        /// 【SE】名前ファイル管理
        /// </summary>
        [Header("インゲーム")]
        [SerializeField, Tooltip("バスドラ")]
        public string NOTE_BASSDRUM = "note_bassdrum";
        [SerializeField, Tooltip("スネア")]
        public string NOTE_SNARE ="note_snare";
        [SerializeField, Tooltip("クラップ")]
        public string NOTE_CLAP = "note_clap";

        [SerializeField, Tooltip("インゲーム突入")]
        public string INGAME_IN = "scratch_2";
        [SerializeField, Tooltip("インゲーム開始")]
        public string INGAME_START = "people-stadium-cheer2";

        [SerializeField, Tooltip("フレーズ生成")]
        public string PHRASE_SHOW = "se_maoudamashii_system40";
        [SerializeField, Tooltip("フレーズ選択")]
        public string PHRASE_SELECT = "se_maoudamashii_system36";
        [SerializeField, Tooltip("フレーズOK")]
        public string PHRASE_OK = "ui_cursor";
        [SerializeField, Tooltip("フレーズGOOD")]
        public string PHRASE_GOOD = "ui_menu";
        [SerializeField, Tooltip("フレーズGREAT")]
        public string PHRASE_GREAT = "levelup";
        [SerializeField, Tooltip("フレーズPERFECT")]
        public string PHRASE_PERFECT = "people-stadium-cheer1";
        [SerializeField, Tooltip("フレーズBAD")]
        public string PHRASE_BAD = "se_maoudamashii_system32";

        [SerializeField, Tooltip("Order成功")]
        public string ORDER_SUCCESS = "ingame_hit_guard";

        [SerializeField, Tooltip("タイムカウント")]
        public string TIMECOUNT = "se_buzz";

        [SerializeField, Tooltip("スクラッチ1")]
        public string SCRATCH_1 = "scratch_1";
        [SerializeField, Tooltip("スクラッチ2")]
        public string SCRATCH_2 = "scratch_2";

        [SerializeField, Tooltip("爆破")]
        public string BOMB = "se_bomb2";

        [SerializeField, Tooltip("ゲーム終了")]
        public string GAME_FINISH = "se_maoudamashii_system20";
        [SerializeField, Tooltip("リザルト表示")]
        public string RESULT_SHOW = "Scene_switching5";
        /// <summary>
        /// These four have no SerializeField attribute, but because they are public, Unity still
        /// shows and saves them.
        /// </summary>
        public string RESULT_SHOW_RANK_S = "people-performance-uwaa1";
        public string RESULT_SHOW_RANK_A = "people-performance-ee1";
        public string RESULT_SHOW_RANK_B = "people-studio-laugh-large3";
        public string RESULT_SHOW_RANK_C = "people-studio-ee1";

        [SerializeField, Tooltip("リザルト カウント")]
        public string RESULT_COUNT_SCORE = "message-display3";
        public string RESULT_COUNT_COMBO = "message-display2";

        /// <summary>
        /// 音量管理
        /// </summary>
        [SerializeField]
        SoundVolume volume = new SoundVolume();
        /// <summary>
        /// A replaced SoundVolume takes effect on the next Update, because Update reads the field
        /// every frame.
        /// </summary>
        public SoundVolume Volume {
            get {
                return this.volume;
            }
            set {
                this.volume = value;
            }
        }

        /// <summary>
        /// サウンドファイル名の連想配列
        /// </summary>
        Dictionary<string, int> seIndexes = new Dictionary<string, int>();
        /// <summary>
        /// If two clips in one folder share a name, Awake keeps the later array index for that
        /// name.
        /// </summary>
        Dictionary<string, int> bgmIndexes = new Dictionary<string, int>();
        Dictionary<string, int> voiceIndexes = new Dictionary<string, int>();


        /// <summary>
        /// 再生ハンドルクラス
        /// </summary>
        public class Handle {
            /// <summary>
            /// Update multiplies this into the paired AudioSource's volume; the fades change only
            /// this value, never the source directly.
            /// </summary>
            public float volume = 1f;                   // 音量
            public float fadeSpeed = 1f;                // フェード速度
            /// <summary>
            /// Holds the frameCounter value when the handle's current playback began. PlaySe and
            /// PlayVoice compare it to the current count to collapse repeat requests made in the
            /// same frame.
            /// </summary>
            public long frame;                          // 発行されたフレーム

            /// <summary>
            /// フェードインを開始する
            /// </summary>
            public void FadeIn() {
                // Runs on the SoundManager singleton because Handle is not a MonoBehaviour, so
                // instance must exist. The fade starts from the current volume. After ResetParams
                // that is already 1, so volume must be lowered first for the fade to be heard.
                SoundManager.instance.StartCoroutine(fadeIn());
            }

            /// <summary>
            /// フェードアウトを開始する
            /// </summary>
            public void FadeOut() {
                SoundManager.instance.StartCoroutine(fadeOut());
            }

            /// <summary>
            /// フェードイン
            /// </summary>
            /// <returns>コルーチン</returns>
            IEnumerator fadeIn() {
                // Volume rises by fadeSpeed per second. With fadeSpeed 1 and a start of 0, it
                // reaches 1 after about one second, and the final assignment trims any overshoot
                // above 1.
                while (volume < 1f) {
                    volume += fadeSpeed * Time.deltaTime;
                    yield return null;
                }
                volume = 1f;
            }

            /// <summary>
            /// フェードアウト
            /// </summary>
            /// <returns>コルーチン</returns>
            IEnumerator fadeOut() {
                // Mirrors fadeIn, moving toward 0. It does not stop the AudioSource, so the clip
                // keeps playing silently afterwards.
                while (volume > 0f) {
                    volume -= fadeSpeed * Time.deltaTime;
                    yield return null;
                }
                volume = 0f;
            }

            /// <summary>
            /// 再生ハンドルクラスを初期化する
            /// </summary>
            public void ResetParams() {
                // Handles are pooled per source. A handle a caller still holds is reset here and
                // reused as soon as its source starts another clip.
                volume = 1f;
                fadeSpeed = 1f;
                frame = 0;
            }
        }

        /// <summary>
        /// BGM再生制御
        /// </summary>
        AudioSource bgmSource;
        /// <summary>
        /// The same handle object is returned by every PlayBgm call that finds a clip.
        /// </summary>
        Handle bgmHandle = new Handle();

        /// <summary>
        /// SE再生制御
        /// </summary>
        const int cNumChannel = 16;
        AudioSource[] seSources = new AudioSource[cNumChannel];
        /// <summary>
        /// Pairs each handle with a source. Handle does not override equality, so each key is a
        /// distinct object created in Awake.
        /// </summary>
        Dictionary<Handle, AudioSource> seHandles = new Dictionary<Handle, AudioSource>();     // 再生ハンドル連想配列

        /// <summary>
        /// Voice再生制御
        /// </summary>
        AudioSource[] voiceSources = new AudioSource[cNumChannel];
        Dictionary<Handle, AudioSource> voiceHandles = new Dictionary<Handle, AudioSource>();     // 再生ハンドル連想配列

        /// <summary>
        /// フレームカウンタ
        /// </summary>
        long frameCounter;

        #region MasterVolume
        /// <summary>
        /// These scale every source volume in Update, and Awake loads them from PlayerPrefs.
        /// MasterSEVolume also scales voices; at 0 or below, PlaySe(string) and PlayVoice(string)
        /// return null without playing.
        /// </summary>
        public float MasterBGMVolume = 1.0f;
        public float MasterSEVolume = 1.0f;
        #endregion

        /// <summary>
        /// 起動時
        /// </summary>
        void Awake() {
            // シングルトン
            if (instance == null) {
                // The first instance becomes the singleton and survives scene loads; later copies
                // destroy their GameObject.
                instance = this;
                DontDestroyOnLoad(gameObject);
            } else {
                Destroy(gameObject);
            }

            // AudioSourceを追加
            bgmSource = gameObject.AddComponent<AudioSource>();
            // Only the music source loops; the pooled sources are left with their defaults.
            bgmSource.loop = true;

            for (var i = 0; i < seSources.Length; i++) {
                // Each pooled source gets one Handle here, and that pairing stays fixed for the
                // object's lifetime.
                seSources[i] = gameObject.AddComponent<AudioSource>();
                seHandles[new Handle()] = seSources[i];
            }
            for (var i = 0; i < voiceSources.Length; i++)
            {
                voiceSources[i] = gameObject.AddComponent<AudioSource>();
                voiceHandles[new Handle()] = voiceSources[i];
            }

            // All clips in these folders load at startup, and the order of each array defines the
            // indexes the dictionaries record.
            seClips = Resources.LoadAll<AudioClip>("Audio/SE");
            bgmClips = Resources.LoadAll<AudioClip>("Audio/BGM");
            voiceClips = Resources.LoadAll<AudioClip>("Audio/Voice");

            // ファイル名のインデックスを記録
            for (int i = 0; i < seClips.Length; i++) {
                seIndexes[seClips[i].name] = i;
            }
            for (int i = 0; i < bgmClips.Length; i++) {
                bgmIndexes[bgmClips[i].name] = i;
            }
            for (int i = 0; i < voiceClips.Length; i++) {
                voiceIndexes[voiceClips[i].name] = i;
            }

            // Read once here, with 1.0 used when the key is absent.
            instance.MasterBGMVolume = PlayerPrefs.GetFloat("VolumeBGM", 1.0f);
            instance.MasterSEVolume = PlayerPrefs.GetFloat("VolumeSE", 1.0f);

        }

        /// <summary>
        /// 更新
        /// </summary>
        void Update() {
            // AudioSourceの音量を更新
            bgmSource.mute = volume.mute;
            // mute is copied to every source each frame, so the SoundVolume flag overrides any
            // per-source setting.
            foreach (var source in seSources) {
                source.mute = volume.mute;
            }

            foreach (var source in voiceSources)
            {
                source.mute = volume.mute;
            }

            // Volumes are recomputed every frame, so a value written straight to an AudioSource is
            // overwritten. For example, se 0.8 times handle 0.5 times master 0.5 gives 0.2.
            bgmSource.volume = volume.bgm * bgmHandle.volume * MasterBGMVolume;
            foreach (var kvp in seHandles) {
                kvp.Value.volume = volume.se * kvp.Key.volume * MasterSEVolume;
            }
            foreach (var kvp in voiceHandles)
            {
                kvp.Value.volume = volume.se * kvp.Key.volume * MasterSEVolume;
            }

            // Handles stamped with the current value count as started in this frame.
            frameCounter++;
        }

        /// <summary>
        /// 連想配列のインデックスを返す
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>SEのインデックス</returns>
        public int GetSeIndex(string name) {
            // An unknown name logs a warning and returns -1, which the int overloads then reject
            // as out of range.
            if (seIndexes.ContainsKey(name)) {
                return seIndexes[name];
            }
            CommonUtils.LogWarningFormat("サウンドファイルが見つかりません！: {0}", name);
            return -1;
        }

        /// <summary>
        /// 連想配列のインデックスを返す
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>Voiceのインデックス</returns>
        public int GetVoiceIndex(string name)
        {
            if (voiceIndexes.ContainsKey(name))
            {
                return voiceIndexes[name];
            }
            CommonUtils.LogWarningFormat("サウンドファイルが見つかりません！: {0}", name);
            return -1;
        }

        /// <summary>
        /// 連想配列のインデックスを返す
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>BGMのインデックス</returns>
        public int GetBgmIndex(string name)
        {
            // Uses the indexer directly, so an unknown name throws KeyNotFoundException instead of
            // returning -1.
            return bgmIndexes[name];
        }

        /// <summary>
        /// BGMを流す
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>再生のハンドル</returns>
        public Handle PlayBgm(string name) {
            int index = bgmIndexes[name];
            return PlayBgm(index);
        }

        /// <summary>
        /// BGMを流す
        /// </summary>
        /// <param name="index">bgm音声の配列番号</param>
        /// <returns>再生のハンドル</returns>
        public Handle PlayBgm(int index) {
            if (index < 0 || index >= bgmClips.Length) {
                // 音声が見つからないときは何もしない
                return null;
            }

            // This compares the assigned clip, not whether it is playing. Requesting the current
            // track leaves it running and returns the handle without resetting its volume. StopBgm
            // clears the clip, so a later call restarts the track.
            if (bgmSource.clip == bgmClips[index]) {
                // 同じ音声が再生中のときは何もしない
                return bgmHandle;
            }

            bgmSource.Stop();
            bgmSource.clip = bgmClips[index];
            bgmSource.Play();
            // Sets the handle volume back to 1, which undoes an earlier fade-out.
            bgmHandle.ResetParams();
            bgmHandle.frame = this.frameCounter;
            return bgmHandle;
        }

        /// <summary>
        /// BGMを止める
        /// </summary>
        public void StopBgm() {
            bgmSource.Stop();
            bgmSource.clip = null;
        }

        public bool IsBgmPlaying {
            get {
                return bgmSource.isPlaying;
            }
        }

        /// <summary>
        /// SEを再生
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>再生のハンドル</returns>
        public Handle PlaySe(string name) {
            // An empty name, a master SE volume of 0 or below, and an unknown name (index -1) all
            // return null.
            if(name == "") {
                return null;
            }
            if(MasterSEVolume <= 0.0f) {
                return null;
            }
            return PlaySe(GetSeIndex(name));
        }

        /// <summary>
        /// SEが鳴ってるかを判定
        /// </summary>
        /// <returns>bool</returns>
        public bool IsPlayingSe() {
            foreach (var s in seSources)
            {
                if (s.isPlaying)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// SEが鳴ってるかを判定
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>bool</returns>
        public bool IsSePlaying(string name) {
            foreach (var s in seSources)
            {
                // Matches by clip name, so it returns true if any of the sixteen sources is
                // playing that clip.
                if (s.isPlaying && s.clip.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// SEを再生
        /// </summary>
        /// <param name="index">se音声の配列番号</param>
        /// <returns>再生のハンドル</returns>
        public Handle PlaySe(int index) {
            if (index < 0 || index >= seClips.Length) {
                // 音声が見つからないときは何もしない
                return null;
            }

            // 同じフレームで同じ音は流さない
            foreach(var kvp in seHandles)
            {
                var source = kvp.Value;
                var handle = kvp.Key;
                // If the same clip already started in this frame, its handle is returned, so
                // several triggers in one frame give one sound instead of stacked copies.
                if (source.clip == seClips[index] && handle.frame == frameCounter)
                {
                    return handle;
                }
            }

            // 音声が鳴ってないスロットを探す
            foreach (var kvp in seHandles)
            {
                var source = kvp.Value;
                var handle = kvp.Key;
                // Takes the first idle source and never interrupts a playing one. With all sixteen
                // busy, the request is dropped and null is returned.
                if (!source.isPlaying)
                {
                    handle.ResetParams();
                    source.clip = seClips[index];
                    source.Play();
                    handle.frame = this.frameCounter;
                    return handle;
                }
            }

            // 再生できなかった
            return null;
        }

        /// <summary>
        /// SEを止める
        /// </summary>
        public void StopSe() {
            foreach (var source in seSources) {
                // Clearing every clip means the same-frame check in PlaySe can no longer match a
                // stopped sound.
                source.Stop();
                source.clip = null;
            }
        }

        /// <summary>
        /// ボイスを再生
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>再生のハンドル</returns>
        public Handle PlayVoice(string name)
        {
            // Follows the same rules as PlaySe but uses the voice pool and clip set; the volume
            // still comes from the SE settings in Update.
            if (name == "")
            {
                return null;
            }
            if (MasterSEVolume <= 0.0f)
            {
                return null;
            }
            return PlayVoice(GetVoiceIndex(name));
        }

        /// <summary>
        /// ボイスが鳴ってるかを判定
        /// </summary>
        /// <returns>bool</returns>
        public bool IsPlayingVoice()
        {
            foreach (var s in voiceSources)
            {
                if (s.isPlaying)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ボイスが鳴ってるかを判定
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>bool</returns>
        public bool IsVoicePlaying(string name)
        {
            foreach (var s in voiceSources)
            {
                if (s.isPlaying && s.clip.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ボイスを再生
        /// </summary>
        /// <param name="index">ボイス音声の配列番号</param>
        /// <returns>再生のハンドル</returns>
        public Handle PlayVoice(int index)
        {
            if (index < 0 || index >= voiceClips.Length)
            {
                // 音声が見つからないときは何もしない
                return null;
            }

            // 同じフレームで同じ音は流さない
            foreach (var kvp in voiceHandles)
            {
                var source = kvp.Value;
                var handle = kvp.Key;
                // Same-frame requests for a voice clip return the existing handle rather than
                // starting a second copy.
                if (source.clip == voiceClips[index] && handle.frame == frameCounter)
                {
                    return handle;
                }
            }

            // 音声が鳴ってないスロットを探す
            foreach (var kvp in voiceHandles)
            {
                var source = kvp.Value;
                var handle = kvp.Key;
                // As with effects, a busy voice source is never interrupted, and null means all
                // sixteen were playing.
                if (!source.isPlaying)
                {
                    handle.ResetParams();
                    source.clip = voiceClips[index];
                    source.Play();
                    handle.frame = this.frameCounter;
                    return handle;
                }
            }

            // 再生できなかった
            return null;
        }

        /// <summary>
        /// ボイスを止める
        /// </summary>
        public void StopVoice()
        {
            foreach (var source in voiceSources)
            {
                source.Stop();
                source.clip = null;
            }
        }

        /// <summary>
        /// ボイスの尺を取得する
        /// </summary>
        /// <param name="name">ファイル名</param>
        /// <returns>ボイスの秒数を返す</returns>
        public float GetVoiceLength(string name)
        {
            int index = GetVoiceIndex(name);
            // An unknown name returns 0 after GetVoiceIndex logs its warning; otherwise the result
            // is the clip length in seconds.
            if (index == -1)
            {
                return 0;
            }
            return voiceClips[index].length;
        }
    }
}
