/*
 * Shows a creature over the local player's screen during a round on a landed moon, other than
 * CompanyBuilding. It opens three eyes in turn and plays a full-screen video, then kills the
 * player, if they are not crouching while an eye is open. Update runs a state machine from Hidden
 * through Preparing, Warning, EyeOpen and BetweenEyes to Screamer. It uses one timer that each
 * transition resets, with durations, spawn window, chance and cooldown read from
 * LethalGrace.Plugin settings. Start must run first: it loads sprites and audio from a Litany
 * folder beside the assembly and builds the canvas that every later method uses. A Harmony postfix
 * on KillPlayer calls ForceHide so an owner's death cancels the overlay.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.Reflection;

namespace LitanyEntity
{
    public class LitanyBehaviour : MonoBehaviour
    {
        // ── UI ────────────────────────────────────────────────────────────
        private GameObject canvasObject;
        /// <summary>
        /// Receives the video's audio track; MuteGameSounds skips it so the screamer is heard while
        /// everything else is silenced.
        /// </summary>
        private AudioSource videoAudioSource;
        private GameObject rootObject;
        private Image bodyImage;
        private Image eyeImage;
        private Sprite bodySprite;
        private Sprite eyesClosedSprite;
        /// <summary>
        /// Indexed by currentEye (0 to 2); an entry stays null when its file was missing.
        /// </summary>
        private Sprite[] eyeWarningSprites = new Sprite[3];
        private Sprite[] eyeOpenedSprites = new Sprite[3];
        /// <summary>
        /// Centre that AnimateBody jitters around; Appear and CloseEye set it, so the shake never
        /// drifts away from the chosen spot.
        /// </summary>
        private Vector2 basePosition;

        // ── Состояния ─────────────────────────────────────────────────────
        private bool wasOnMoon = false;
        /// <summary>
        /// Rolled once per landing; Hidden never advances to Appear while it is false.
        /// </summary>
        private bool litanyAllowedThisRound = false;

        private enum LitanyState
        {
            Hidden,
            Preparing,
            Warning,
            EyeOpen,
            BetweenEyes,
            Screamer
        }
        /// <summary>
        /// Each transition method sets this together with timer = 0, and Update dispatches on it
        /// every frame.
        /// </summary>
        private LitanyState currentState = LitanyState.Hidden;
        /// <summary>
        /// Seconds since the last transition; in Hidden it counts toward nextAppearTime, in other
        /// states toward that state's configured duration.
        /// </summary>
        private float timer = 0f;
        private float nextAppearTime = 0f;
        /// <summary>
        /// Index of the eye in play; it runs 0, 1, 2 and reaching 3 means the attack is over.
        /// </summary>
        private int currentEye = 0;

        // ── Кулдаун ───────────────────────────────────────────────────────
        private bool isOnCooldown = false;
        /// <summary>
        /// Counts up to cooldownTime after Hide; while cooldown is active Update returns before the
        /// state machine runs.
        /// </summary>
        private float cooldownTimer = 0f;
        private float cooldownTime = 0f;

        // ── Анимации ──────────────────────────────────────────────────────
        private float shakeTimer = 0f;
        /// <summary>
        /// Drives the 0.15 s blink in AnimateWarning; eyeAnimFrame alternates 0 and 1.
        /// </summary>
        private float eyeAnimTimer = 0f;
        private int eyeAnimFrame = 0;

        // ── Звуки ─────────────────────────────────────────────────────────
        private AudioSource idleSource;
        /// <summary>
        /// Looping scream track, started on the first eye and kept playing through later eyes until
        /// a stop call.
        /// </summary>
        private AudioSource screamsSource;
        /// <summary>
        /// Shared by the prepare and open clips; each use stops the previous clip first, so they
        /// never overlap.
        /// </summary>
        private AudioSource oneShotSource;
        private AudioClip idleClip;
        private AudioClip prepareClip;
        private AudioClip[] openClips = new AudioClip[3];
        private AudioClip screamsClip;

        // ── Видеоскример ──────────────────────────────────────────────────
        private UnityEngine.Video.VideoPlayer videoPlayer;
        private RawImage videoImage;
        private RenderTexture videoTexture;
        /// <summary>
        /// Set by the loopPointReached callback and polled by Update in the Screamer state.
        /// </summary>
        private bool videoFinished = false;

        // ── Словарь заглушённых источников звука ──────────────────────────
        private readonly System.Collections.Generic.Dictionary<AudioSource, float> mutedSources
            = new System.Collections.Generic.Dictionary<AudioSource, float>();

        // ── Пути ──────────────────────────────────────────────────────────
        private string modFolder;

        /// <summary>
        /// Saves the volume of every audible source in the scene and sets it to zero. This includes
        /// this component's three sources, which TriggerDeath has just stopped. Zero-volume sources
        /// are skipped, so RestoreGameSounds never raises a source that was already silent.
        /// Clearing first keeps only this call's record.
        /// </summary>
        private void MuteGameSounds()
        {
            mutedSources.Clear();
            AudioSource[] all = FindObjectsOfType<AudioSource>();
            foreach (AudioSource src in all)
            {
                if (src == null || src.volume == 0f) continue;
                if (src == videoAudioSource) continue; // не трогаем канал скримера
                mutedSources[src] = src.volume;
                src.volume = 0f;
            }
            Debug.Log($"Litany DEBUG: заглушено {mutedSources.Count} источников звука");
        }

        /// <summary>
        /// Writes each saved volume back and empties the record. Entries whose source has been
        /// destroyed compare equal to null in Unity and are skipped. With nothing recorded it only
        /// logs.
        /// </summary>
        private void RestoreGameSounds()
        {
            foreach (var pair in mutedSources)
            {
                if (pair.Key != null)
                    pair.Key.volume = pair.Value;
            }
            mutedSources.Clear();
            Debug.Log("Litany DEBUG: звуки игры восстановлены");
        }

        private void Start()
        {
            // Every sprite, clip and the Death.mp4 video are resolved against this folder next to
            // the running assembly.
            modFolder = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "Litany"
            );

            Debug.Log($"Litany DEBUG: папка ресурсов = {modFolder}");

            // CreateOverlay must run before any Update, because Update, Appear and the hide
            // methods use rootObject without a null check.
            LoadSprites();
            CreateOverlay();
            LoadAudio();
            // First appearance delay; each new landing, ForceHide, ResetLitany and the end of a
            // cooldown draw it again.
            nextAppearTime = Random.Range(LethalGrace.Plugin.LitanyMinSpawnTime.Value, LethalGrace.Plugin.LitanyMaxSpawnTime.Value);
        }

        private void LoadSprites()
        {
            bodySprite = LoadSprite("body.png");
            eyesClosedSprite = LoadSprite("eyes_closed.png");
            // Index i maps to file number i + 1, so i = 0 loads eye1_warning.png and
            // eye1_opened.png.
            for (int i = 0; i < 3; i++)
            {
                eyeWarningSprites[i] = LoadSprite($"eye{i + 1}_warning.png");
                eyeOpenedSprites[i] = LoadSprite($"eye{i + 1}_opened.png");
            }
        }

        private void LoadAudio()
        {
            idleClip = LoadAudioClip("idle.mp3");
            prepareClip = LoadAudioClip("prepare.mp3");
            openClips[0] = LoadAudioClip("open1.mp3");
            openClips[1] = LoadAudioClip("open2.mp3");
            openClips[2] = LoadAudioClip("open3.mp3");
            screamsClip = LoadAudioClip("screams.mp3");

            idleSource = gameObject.AddComponent<AudioSource>();
            idleSource.loop = true;
            idleSource.playOnAwake = false;

            screamsSource = gameObject.AddComponent<AudioSource>();
            screamsSource.loop = true;
            screamsSource.playOnAwake = false;

            oneShotSource = gameObject.AddComponent<AudioSource>();
            oneShotSource.loop = false;
            oneShotSource.playOnAwake = false;
        }

        /// <summary>
        /// Returns null when the file is absent; every playback site checks for null, so a missing
        /// clip only means silence.
        /// </summary>
        private AudioClip LoadAudioClip(string filename)
        {
            string path = Path.Combine(modFolder, filename);
            if (!File.Exists(path))
            {
                Debug.LogError($"Litany Entity: звук не найден — {path}");
                return null;
            }

            using (var www = new WWW("file://" + path))
            {
                // The empty loop blocks the calling thread until the request completes, so the
                // clip is fully loaded when returned.
                while (!www.isDone) { }
                return www.GetAudioClip(false, false, AudioType.MPEG);
            }
        }

        /// <summary>
        /// Returns null when the file is absent, which Appear, OpenEye and CloseEye check before
        /// assigning.
        /// </summary>
        private Sprite LoadSprite(string filename)
        {
            string path = Path.Combine(modFolder, filename);
            if (!File.Exists(path))
            {
                Debug.LogError($"Litany Entity: file not found — {path}");
                return null;
            }

            byte[] data = File.ReadAllBytes(path);
            // LoadImage resizes this 2×2 placeholder to the image's real size, so the sprite
            // rectangle below covers the whole picture, pivoted at its centre.
            Texture2D tex = new Texture2D(2, 2);
            ImageConversion.LoadImage(tex, data);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private void Update()
        {
            GameNetcodeStuff.PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;

            StartOfRound sor = StartOfRound.Instance;
            // Counts as on a moon only once the ship has landed on a level other than
            // CompanyBuilding; the change of this value between frames marks round start and end.
            bool onMoon = sor != null && sor.currentLevel != null && sor.currentLevel.sceneName != "CompanyBuilding" && sor.shipHasLanded;

            // ── Новый раунд ───────────────────────────────────────────────
            if (onMoon && !wasOnMoon)
            {
                // Rising edge: a fresh landing clears cooldown and rolls whether the creature may
                // appear this round.
                isOnCooldown = false;
                cooldownTimer = 0f;
                cooldownTime = LethalGrace.Plugin.LitanyCooldownTime.Value;
                // Random.Range with ints excludes the upper bound, so roll is 0 to 99. With chance
                // 30, rolls 0 to 29 allow it. Clamping makes 150 always allow and -5 never allow.
                int roll = Random.Range(0, 100);
                litanyAllowedThisRound = roll < Mathf.Clamp(LethalGrace.Plugin.LitanySpawnChance.Value, 0, 100);
                Debug.Log($"Litany DEBUG: новый раунд! Шанс = {LethalGrace.Plugin.LitanySpawnChance.Value}%, " +
                          $"выпало {roll}, Litany разрешена = {litanyAllowedThisRound}");
                timer = 0f;
                nextAppearTime = Random.Range(LethalGrace.Plugin.LitanyMinSpawnTime.Value, LethalGrace.Plugin.LitanyMaxSpawnTime.Value);
            }

            // ── Конец раунда ──────────────────────────────────────────────
            if (!onMoon && wasOnMoon)
            {
                // Falling edge: leaving the moon cancels any attack and clears the cooldown, so
                // the next round starts clean.
                Debug.Log("Litany DEBUG: раунд завершён");
                litanyAllowedThisRound = false;
                ForceHide();
                isOnCooldown = false;
                cooldownTimer = 0f;
                timer = 0f;
            }

            // Updated before the player null check, so round edges are still tracked while there
            // is no local player.
            wasOnMoon = onMoon;

            if (player == null) return;

            // ── Тряска тела ───────────────────────────────────────────────
            if (currentState != LitanyState.Hidden)
                AnimateBody();

            // ── Смерть — скрываем ─────────────────────────────────────────
            if (player.isPlayerDead)
            {
                // Runs every frame while the player is dead, so sounds stay restored and
                // nextAppearTime keeps being redrawn until respawn.
                ForceHide();
                return;
            }

            // The cooldown counts down before the zone check, so it also runs while the player is
            // in the ship. Example: cooldownTime 60 ends after 60 s and rearms with a new delay
            // and timer 0.
            if (isOnCooldown)
            {
                cooldownTimer += Time.deltaTime;
                if (cooldownTimer >= cooldownTime)
                {
                    isOnCooldown = false;
                    cooldownTimer = 0f;
                    timer = 0f;
                    nextAppearTime = Random.Range(LethalGrace.Plugin.LitanyMinSpawnTime.Value, LethalGrace.Plugin.LitanyMaxSpawnTime.Value);
                }
                return;
            }

            // ── Игрок вне игровой зоны — сбрасываем атаку ────────────────
            if (!IsPlayerInGame())
            {
                // Leaving the play area cancels an active attack without starting a cooldown.
                // Because this returns before timer advances, time spent outside does not count
                // toward the next appearance.
                if (currentState != LitanyState.Hidden)
                {
                    ForceHide();
                    Debug.Log("Litany DEBUG: атака отменена — игрок вне игровой зоны");
                }
                return;
            }

            // ── Пауза ─────────────────────────────────────────────────────
            if (player.quickMenuManager.isMenuOpen)
            {
                // Returning here also skips the timer increment, so the attack is frozen while the
                // menu is open and resumes where it stopped.
                rootObject.SetActive(false);
                return;
            }

            // ── Восстановление rootObject после паузы ─────────────────────
            if (currentState != LitanyState.Hidden &&
                currentState != LitanyState.Screamer)
            {
                // Brings the overlay back after a pause; Screamer is excluded because TriggerDeath
                // hid the creature and the video image is showing instead.
                rootObject.SetActive(true);
            }

            timer += Time.deltaTime;

            switch (currentState)
            {
                // Appear runs only on a round that passed the roll and once the drawn delay has
                // elapsed.
                case LitanyState.Hidden:
                    if (litanyAllowedThisRound && timer >= nextAppearTime)
                        Appear();
                    break;

                case LitanyState.Preparing:
                    if (timer >= LethalGrace.Plugin.LitanyPrepareDuration.Value)
                        StartWarning();
                    break;

                case LitanyState.Warning:
                    // Blink runs before the duration check, so the eye keeps flashing up to the
                    // frame that opens it.
                    AnimateWarning();
                    if (timer >= LethalGrace.Plugin.LitanyWarningDuration.Value)
                        OpenEye();
                    break;

                case LitanyState.EyeOpen:
                    // Checked every frame, so standing up for a single frame while an eye is open
                    // starts the screamer.
                    if (!IsPlayerCrouching())
                    {
                        TriggerDeath();
                        break;
                    }
                    if (timer >= LethalGrace.Plugin.LitanyOpenEyeDuration.Value)
                        CloseEye();
                    break;

                case LitanyState.BetweenEyes:
                    // After the wait, StartWarning begins the warning for the next eye index set
                    // by CloseEye.
                    if (timer >= LethalGrace.Plugin.LitanyBetweenEyesDuration.Value)
                    {
                        if (currentEye >= 3)
                            Hide();
                        else
                            StartWarning();
                    }
                    break;

                case LitanyState.Screamer:
                    // The kill waits for the video to end. If the KillPlayer postfix calls
                    // ForceHide during this call, the Hide after it still leaves the cooldown set.
                    if (videoFinished)
                    {
                        videoImage.color = new Color(1, 1, 1, 0);
                        GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                        if (localPlayer != null)
                            localPlayer.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 1);
                        Hide();
                    }
                    break;
            }
        }

        /// <summary>
        /// Every LitanyShakeSpeed seconds it jumps to a random offset of up to 8 px and a tilt of
        /// up to 5 degrees. Offsets are taken from basePosition, not the last position: base (100,
        /// -50) with offsets (3, -7) gives (103, -57).
        /// </summary>
        private void AnimateBody()
        {
            shakeTimer += Time.deltaTime;
            if (shakeTimer >= LethalGrace.Plugin.LitanyShakeSpeed.Value)
            {
                shakeTimer = 0f;
                float offsetX = Random.Range(-8f, 8f);
                float offsetY = Random.Range(-8f, 8f);
                float rotation = Random.Range(-5f, 5f);
                rootObject.GetComponent<RectTransform>().anchoredPosition =
                    new Vector2(basePosition.x + offsetX, basePosition.y + offsetY);
                rootObject.GetComponent<RectTransform>().localRotation =
                    Quaternion.Euler(0f, 0f, rotation);
            }
        }

        /// <summary>
        /// Every 0.15 s it swaps between the closed eyes and the current eye's warning sprite.
        /// StartWarning resets the frame to 0, so the first swap shows the warning sprite.
        /// </summary>
        private void AnimateWarning()
        {
            eyeAnimTimer += Time.deltaTime;
            if (eyeAnimTimer >= 0.15f)
            {
                eyeAnimTimer = 0f;
                eyeAnimFrame = (eyeAnimFrame + 1) % 2;
                eyeImage.sprite = eyeAnimFrame == 0 ? eyesClosedSprite : eyeWarningSprites[currentEye];
            }
        }

        /// <summary>
        /// Starts an attack at eye 0 and places the creature at a random spot up to 500 px sideways
        /// and 250 px vertically from screen centre. The idle loop then plays until a hide method
        /// stops it.
        /// </summary>
        private void Appear()
        {
            currentState = LitanyState.Preparing;
            timer = 0f;
            currentEye = 0;

            float x = Random.Range(-500f, 500f);
            float y = Random.Range(-250f, 250f);
            basePosition = new Vector2(x, y);
            rootObject.GetComponent<RectTransform>().anchoredPosition = basePosition;
            rootObject.SetActive(true);

            if (bodySprite != null) bodyImage.sprite = bodySprite;
            if (eyesClosedSprite != null) eyeImage.sprite = eyesClosedSprite;

            if (idleClip != null)
            {
                idleSource.clip = idleClip;
                idleSource.Play();
            }
        }

        private void StartWarning()
        {
            currentState = LitanyState.Warning;
            timer = 0f;
            eyeAnimFrame = 0;
            eyeAnimTimer = 0f;

            if (prepareClip != null)
            {
                oneShotSource.Stop();
                oneShotSource.clip = prepareClip;
                oneShotSource.Play();
            }
        }

        /// <summary>
        /// Shows and sounds the current eye; the scream loop starts only for eye 0 and keeps
        /// running for eyes 1 and 2.
        /// </summary>
        private void OpenEye()
        {
            currentState = LitanyState.EyeOpen;
            timer = 0f;

            if (eyeOpenedSprites[currentEye] != null)
                eyeImage.sprite = eyeOpenedSprites[currentEye];

            if (openClips[currentEye] != null)
            {
                oneShotSource.Stop();
                oneShotSource.clip = openClips[currentEye];
                oneShotSource.Play();
            }

            if (currentEye == 0 && screamsClip != null)
            {
                screamsSource.clip = screamsClip;
                screamsSource.Play();
            }
        }

        /// <summary>
        /// Advances to the next eye; after the third eye (currentEye reaches 3) the attack ends
        /// through Hide with a cooldown. Otherwise the closed creature moves to a new random spot
        /// before the next warning.
        /// </summary>
        private void CloseEye()
        {
            currentEye++;
            if (currentEye >= 3)
            {
                Hide();
                return;
            }

            if (eyesClosedSprite != null) eyeImage.sprite = eyesClosedSprite;

            float x = Random.Range(-500f, 500f);
            float y = Random.Range(-250f, 250f);
            basePosition = new Vector2(x, y);
            rootObject.GetComponent<RectTransform>().anchoredPosition = basePosition;

            currentState = LitanyState.BetweenEyes;
            timer = 0f;
        }

        /// <summary>
        /// Setting Screamer first keeps Update from re-entering the EyeOpen check. The creature
        /// sounds are stopped before muting, and the video becomes visible by raising the RawImage
        /// alpha to 1.
        /// </summary>
        private void TriggerDeath()
        {
            currentState = LitanyState.Screamer;
            videoFinished = false;
            rootObject.SetActive(false);
            idleSource.Stop();
            screamsSource.Stop();
            oneShotSource.Stop();

            // Заглушаем звуки игры — видеоскример слышен чётко
            MuteGameSounds();

            string videoPath = Path.Combine(modFolder, "Death.mp4");
            videoPlayer.url = "file://" + videoPath;
            videoPlayer.Play();
            videoImage.color = new Color(1, 1, 1, 1);
        }

        /// <summary>
        /// Restores sounds as soon as playback ends; the kill itself happens on the next Update
        /// that sees videoFinished.
        /// </summary>
        private void OnVideoFinished(UnityEngine.Video.VideoPlayer vp)
        {
            videoFinished = true;
            RestoreGameSounds();
            Debug.Log("Litany DEBUG: видеоскример завершён, звуки восстановлены");
        }

        /// <summary>
        /// Normal end of an attack: unlike ForceHide it starts a cooldown of LitanyCooldownTime
        /// seconds, and it leaves the video and muted sounds alone.
        /// </summary>
        private void Hide()
        {
            currentState = LitanyState.Hidden;
            timer = 0f;
            rootObject.SetActive(false);
            isOnCooldown = true;
            cooldownTimer = 0f;
            cooldownTime = LethalGrace.Plugin.LitanyCooldownTime.Value;
            idleSource.Stop();
            screamsSource.Stop();
            oneShotSource.Stop();
        }

        /// <summary>
        /// Cancels any state without a cooldown: it restores muted sounds, stops the video, hides
        /// its image and draws a new appearance delay. cooldownTimer is left as it is.
        /// </summary>
        public void ForceHide()
        {
            RestoreGameSounds();

            currentState = LitanyState.Hidden;
            timer = 0f;
            rootObject.SetActive(false);
            isOnCooldown = false;
            nextAppearTime = Random.Range(LethalGrace.Plugin.LitanyMinSpawnTime.Value, LethalGrace.Plugin.LitanyMaxSpawnTime.Value);
            idleSource.Stop();
            screamsSource.Stop();
            oneShotSource.Stop();
            if (videoPlayer != null) videoPlayer.Stop();
            if (videoImage != null) videoImage.color = new Color(1, 1, 1, 0);
        }

        /// <summary>
        /// Returns to Hidden with cooldown and its timer cleared and a new delay drawn; unlike
        /// ForceHide it does not touch the video or muted sounds.
        /// </summary>
        public void ResetLitany()
        {
            currentState = LitanyState.Hidden;
            timer = 0f;
            nextAppearTime = Random.Range(LethalGrace.Plugin.LitanyMinSpawnTime.Value, LethalGrace.Plugin.LitanyMaxSpawnTime.Value);
            rootObject.SetActive(false);
            isOnCooldown = false;
            cooldownTimer = 0f;
            idleSource.Stop();
            screamsSource.Stop();
            oneShotSource.Stop();
        }

        // ── Принудительное появление ──────────────────────────────────────
        public void ForceAppear()
        {
            // Works only from Hidden. Setting timer past the delay (delay 45 gives timer 46) makes
            // the next Update call Appear, if the player passes the earlier checks.
            if (currentState != LitanyState.Hidden) return;
            isOnCooldown = false;
            litanyAllowedThisRound = true;
            timer = nextAppearTime + 1f;
        }

        // ── Проверка на присед ────────────────────────────────────────────
        private bool IsPlayerCrouching()
        {
            GameNetcodeStuff.PlayerControllerB player =
                GameNetworkManager.Instance?.localPlayerController;
            // With no local player this reports crouching, so the EyeOpen check cannot kill.
            if (player == null) return true;
            return player.isCrouching;
        }

        // ── Проверка — игрок в игровой зоне ───────────────────────────────
        private bool IsPlayerInGame()
        {
            GameNetcodeStuff.PlayerControllerB player =
                GameNetworkManager.Instance?.localPlayerController;

            if (player == null) return false;
            if (player.isPlayerDead) return false;
            // The null-conditional chain yields null when there is no round, which is not equal to
            // the name and falls through to the explicit null check below.
            if (StartOfRound.Instance?.currentLevel?.sceneName == "CompanyBuilding") return false;
            if (player.isInHangarShipRoom) return false;
            if (StartOfRound.Instance == null) return false;
            if (!StartOfRound.Instance.shipHasLanded) return false;

            return true;
        }

        // ── Overlay ───────────────────────────────────────────────────────
        private void CreateOverlay()
        {
            // The canvas holds three children: the creature root, the video player object and the
            // video image.
            canvasObject = new GameObject("LitanyCanvas");
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 100;

            rootObject = new GameObject("LitanyRoot");
            rootObject.transform.SetParent(canvas.transform, false);
            RectTransform rootRect = rootObject.AddComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            // A 500×500 box anchored at screen centre; anchoredPosition is then an offset from the
            // centre, which Appear and CloseEye set.
            rootRect.sizeDelta = new Vector2(500, 500);
            rootRect.anchoredPosition = Vector2.zero;
            basePosition = Vector2.zero;

            // Тело
            GameObject bodyObj = new GameObject("LitanyBody");
            bodyObj.transform.SetParent(rootObject.transform, false);
            bodyImage = bodyObj.AddComponent<Image>();
            RectTransform bodyRect = bodyObj.GetComponent<RectTransform>();
            bodyRect.anchorMin = Vector2.zero;
            bodyRect.anchorMax = Vector2.one;
            // Stretched anchors with zero sizeDelta make the image fill its parent exactly; the
            // eye image below uses the same layout.
            bodyRect.sizeDelta = Vector2.zero;

            // Глаза поверх тела
            GameObject eyeObj = new GameObject("LitanyEyes");
            // Added after the body, so the eyes draw on top of it.
            eyeObj.transform.SetParent(rootObject.transform, false);
            eyeImage = eyeObj.AddComponent<Image>();
            RectTransform eyeRect = eyeObj.GetComponent<RectTransform>();
            eyeRect.anchorMin = Vector2.zero;
            eyeRect.anchorMax = Vector2.one;
            eyeRect.sizeDelta = Vector2.zero;

            // RenderTexture 1920x1080
            videoTexture = new RenderTexture(1920, 1080, 0);

            // VideoPlayer — вне root, чтобы не пропадал при скрытии
            GameObject videoPlayerObj = new GameObject("LitanyVideoPlayer");
            videoPlayerObj.transform.SetParent(canvas.transform, false);
            videoPlayer = videoPlayerObj.AddComponent<UnityEngine.Video.VideoPlayer>();
            videoPlayer.playOnAwake = false;
            videoPlayer.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
            videoPlayer.targetTexture = videoTexture;
            // Fires when playback reaches the end; OnDestroy removes this handler.
            videoPlayer.loopPointReached += OnVideoFinished;

            // AudioSource для видеоскримера — принудительно на 2D
            videoAudioSource = videoPlayerObj.AddComponent<AudioSource>();
            videoAudioSource.playOnAwake = false;
            videoAudioSource.spatialBlend = 0f;
            videoAudioSource.volume = 1f;

            // Направляем аудио видео прямо в AudioSource — без 3D пространственной обработки
            videoPlayer.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.AudioSource;
            // One audio track is enabled and routed to videoAudioSource, which has a spatialBlend
            // of 0.
            videoPlayer.controlledAudioTrackCount = 1;
            videoPlayer.EnableAudioTrack(0, true);
            videoPlayer.SetTargetAudioSource(0, videoAudioSource);

            // RawImage — видеоскример поверх всего
            GameObject videoObj = new GameObject("LitanyVideo");
            // Added after the root, so the video draws over the creature; alpha 0 keeps it
            // invisible until TriggerDeath.
            videoObj.transform.SetParent(canvas.transform, false);
            videoImage = videoObj.AddComponent<RawImage>();
            videoImage.texture = videoTexture;
            videoImage.color = new Color(1, 1, 1, 0);
            RectTransform videoRect = videoObj.GetComponent<RectTransform>();
            videoRect.anchorMin = Vector2.zero;
            videoRect.anchorMax = Vector2.one;
            videoRect.sizeDelta = Vector2.zero;

            // Starts hidden; only Appear and the pause-recovery step in Update show it.
            rootObject.SetActive(false);
        }

        /// <summary>
        /// Restores muted volumes and removes the video handler before destroying the canvas. The
        /// render texture is released and destroyed separately because it is not part of the canvas
        /// hierarchy.
        /// </summary>
        private void OnDestroy()
        {
            RestoreGameSounds();
            if (videoPlayer != null)
            {
                videoPlayer.loopPointReached -= OnVideoFinished;
                videoPlayer.Stop();
            }
            if (canvasObject != null)
            {
                Destroy(canvasObject);
                canvasObject = null;
            }
            if (videoTexture != null)
            {
                videoTexture.Release();
                Destroy(videoTexture);
                videoTexture = null;
            }
            Debug.Log("Litany DEBUG: Canvas и видеоресурсы очищены");
        }
    }

    /// <summary>
    /// Runs after every KillPlayer call, including the one Update makes once the screamer video
    /// ends.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer")]
    public class LitanyDeathPatch
    {
        static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            // Only the owner's kill matters, since the overlay and muted sounds belong to this
            // client; FindObjectOfType returns the first LitanyBehaviour found, or null.
            if (!__instance.IsOwner) return;
            LitanyBehaviour litany = UnityEngine.Object.FindObjectOfType<LitanyBehaviour>();
            if (litany != null)
                litany.ForceHide();
        }
    }
}
