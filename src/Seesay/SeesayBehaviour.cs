/*
 * Runs a jump-scare entity for the local player, driven frame by frame from Update as a state
 * machine that moves Hidden to Following to Opening to Flying to Screamer. On the frame the ship
 * lands on a level other than CompanyBuilding, one roll against the configured chance, gated on at
 * least one fulfilled quota, decides whether it may appear that round. One shared timer is reset
 * at each transition and compared against the spawn, follow and cooldown limits. While Flying, a
 * lit flashlight with the sprite near screen centre sends it to Hide and a cooldown; reaching the
 * camera plays a full-screen video with other audio muted, then kills the player. A Harmony
 * postfix on KillPlayer calls ForceHide, which clears sprite, sounds, video and muting.
 */
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using LethalGrace;
using UnityEngine.Video;
using UnityEngine.UI;
using HarmonyLib;

namespace SeesayEntity
{
    public class SeesayBehaviour : MonoBehaviour
    {
        /// <summary>
        /// States are entered in declared order; only Hide, ForceHide and ResetSeesay set the state
        /// back to Hidden.
        /// </summary>
        private enum SeesayState { Hidden, Following, Opening, Flying, Screamer }
        private SeesayState currentState = SeesayState.Hidden;
        /// <summary>
        /// Screen-space overlay canvas for the death video; it is a separate root object, so
        /// OnDestroy destroys it explicitly.
        /// </summary>
        private GameObject canvasObject;

        private VideoPlayer videoPlayer;
        private AudioSource videoAudioSource;
        private RawImage videoImage;
        /// <summary>
        /// Render target the VideoPlayer draws into and the RawImage displays; it is released and
        /// destroyed in OnDestroy.
        /// </summary>
        private RenderTexture videoTexture;
        
        // Таймеры
        private float timer = 0f;
        /// <summary>
        /// Seconds of Hidden-state timer before Appear; rolled from config in Start, after a
        /// cooldown ends, and in ForceHide and ResetSeesay.
        /// </summary>
        private float nextAppearTime = 0f;
        
        // Анимация появления
        private float followDuration = 5f;

        // КД после попадания фонарика / ухода
        private bool isOnCooldown = false;
        /// <summary>
        /// cooldownTime is loaded from config only in Hide, so resets through ForceHide start no
        /// cooldown.
        /// </summary>
        private float cooldownTimer = 0f;
        private float cooldownTime = 0f;

        // Отслеживание появления корабля
        private bool wasLanded = false;

        // Шанс выбран один раз за раунд
        private bool seesayAllowedThisRound = false;

        /// <summary>
        /// Unshaken flight position; the jitter is added on top each frame and never fed back, so
        /// it does not drift the path.
        /// </summary>
        private Vector3 flyingBasePosition;

        // Аудио
        private AudioSource audioSource;
        private AudioClip appearClip;
        private AudioClip open1Clip;
        private AudioClip open2Clip;
        private AudioClip attackClip;
        private AudioClip flashedClip;
        private AudioSource flyingAudioSource;
        private AudioClip flyingClip;
        private AudioClip trainClip;
        private AudioSource trainAudioSource;
        
        private GameObject seesayObject;
        private SpriteRenderer spriteRenderer;
        private Camera mainCamera;
        
        /// <summary>
        /// Index i holds anim{i+1}.png, e.g. animSprites[3] is anim4.png; AnimateOpening shows
        /// indexes 0 through 9.
        /// </summary>
        private Sprite[] animSprites = new Sprite[10];
        private Sprite closedSprite;
        private Sprite flashedSprite;
        
        private float animTimer = 0f;
        private int animFrame = 0;
        /// <summary>
        /// Set on frame 3 of the opening; animPauseTimer counts the 0.2 s hold before the animation
        /// continues.
        /// </summary>
        private bool animPaused = false;
        private float animPauseTimer = 0f;
        
        private bool isFlashed = false;
        private float flashedTimer = 0f;

        /// <summary>
        /// Metres in front of the camera where the sprite spawns and where it is kept while
        /// following.
        /// </summary>
        private float distanceFromCamera = 3f;
        /// <summary>
        /// Opening position stored without the shake offset, so each frame can add a fresh offset
        /// to a fixed base.
        /// </summary>
        private Vector3 frozenWorldPos = Vector3.zero;
        
        // Тряска
        private float shakeTimer = 0f;
        /// <summary>
        /// Interval in seconds between new random offsets, not a rate: 0.05 s gives at most 20 new
        /// offsets per second.
        /// </summary>
        private float shakeSpeed = 0.05f;
        private Vector3 shakeOffset = Vector3.zero;

        /// <summary>
        /// Original volume per source, so RestoreGameAudio can put each exact value back after the
        /// video.
        /// </summary>
        private Dictionary<AudioSource, float> mutedAudioSources = new Dictionary<AudioSource, float>();
        private bool gameAudioMuted = false;
        private bool videoFinished = false;

        private float flyingShakeStrength = 0.035f;
        /// <summary>
        /// Re-rolls per second: the interval is 1/45 ≈ 0.022 s; at 60 fps (0.0167 s per frame) the
        /// timer passes it every second frame.
        /// </summary>
        private float flyingShakeSpeed = 45f;
        /// <summary>
        /// Degrees of random roll around the look axis, applied as an Euler z angle in
        /// UpdateFlyingShake.
        /// </summary>
        private float flyingRotationStrength = 5.0f;
        private float flyingShakeTimer = 0f;
        private Vector3 flyingShakeOffset = Vector3.zero;
        private float flyingRotationOffset = 0f;
        private Vector3 previousFlyingShakeOffset = Vector3.zero;

        /// <summary>
        /// Folder named Seesay next to the plugin assembly; every sprite, clip and the video path
        /// are resolved against it.
        /// </summary>
        private string modFolder;

        void Start()
        {
            // modFolder must be set before LoadSprites and LoadAudioClip run, since both build
            // their paths from it.
            modFolder = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                "Seesay"
            );
            Debug.Log($"Seesay DEBUG: путь к ресурсам: {modFolder}");
            
            LoadSprites();
            // CreateSeesay3D has to run here because every state in Update writes to seesayObject
            // and spriteRenderer.
            CreateSeesay3D();
            
            // One 2D source (spatialBlend 0) shared by the appear, open, attack and flashed clips;
            // each Play replaces the clip that was playing.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.loop = false;
            audioSource.playOnAwake = false;
            audioSource.volume = 10f;
            audioSource.spatialBlend = 0f;

            flyingClip = LoadAudioClip("Flying.mp3");
            // Looping 3D source with linear falloff to silence at 20 m; it sits on this
            // component's GameObject, so it sounds from wherever that object is moved.
            flyingAudioSource = gameObject.AddComponent<AudioSource>();
            flyingAudioSource.loop = true;
            flyingAudioSource.playOnAwake = false;
            flyingAudioSource.volume = 1f;
            flyingAudioSource.spatialBlend = 1f;
            flyingAudioSource.maxDistance = 20f;
            flyingAudioSource.rolloffMode = AudioRolloffMode.Linear;

            trainClip = LoadAudioClip("Train.mp3");
            // Same setup as the flying loop but silent beyond 15 m; FlyTowardsPlayer starts it
            // only within 10 m.
            trainAudioSource = gameObject.AddComponent<AudioSource>();
            trainAudioSource.loop = true;
            trainAudioSource.playOnAwake = false;
            trainAudioSource.volume = 1f;
            trainAudioSource.spatialBlend = 1f;
            trainAudioSource.maxDistance = 15f;
            trainAudioSource.rolloffMode = AudioRolloffMode.Linear;

            appearClip = LoadAudioClip("Appear.mp3");
            open1Clip = LoadAudioClip("Open1.mp3");
            open2Clip = LoadAudioClip("Open2.mp3");
            attackClip = LoadAudioClip("Attack.mp3");
            flashedClip = LoadAudioClip("Flashed.mp3");

            // The first delay counts only frames that reach the main branch of Update: player
            // alive, in game, outside the ship and not on cooldown.
            nextAppearTime = Random.Range(Plugin.SeesayMinSpawnTime.Value, Plugin.SeesayMaxSpawnTime.Value);
        }

        private void CreateSeesay3D()
        {
            seesayObject = new GameObject("SeesaySprite");
            spriteRenderer = seesayObject.AddComponent<SpriteRenderer>();
            spriteRenderer.sortingOrder = 100;
            // This scale is overwritten to 0.2 in Appear before the sprite is first shown.
            seesayObject.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            seesayObject.SetActive(false);

            canvasObject = new GameObject("SeesayCanvas");

            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 200 draws the video above other overlay canvases with a lower order.
            canvas.sortingOrder = 200;
            
            videoTexture = new RenderTexture(1920, 1080, 0);
            GameObject videoPlayerGO = new GameObject("SeesayVideoPlayer");
            videoPlayerGO.transform.SetParent(canvas.transform, false);
            videoPlayer = videoPlayerGO.AddComponent<VideoPlayer>();
            videoPlayer.playOnAwake = false;
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.targetTexture = videoTexture;
            // The event fires when playback reaches the end; the Screamer state polls the flag it
            // sets instead of acting inside the callback.
            videoPlayer.loopPointReached += OnVideoFinished;
            
            videoAudioSource = videoPlayerGO.AddComponent<AudioSource>();
            videoAudioSource.playOnAwake = false;
            videoAudioSource.spatialBlend = 0f;
            videoAudioSource.volume = 1f;
            // Routing the video sound through its own AudioSource lets MuteGameAudio skip it by
            // reference while every other source is silenced.
            videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            videoPlayer.controlledAudioTrackCount = 1;
            videoPlayer.EnableAudioTrack(0, true);
            videoPlayer.SetTargetAudioSource(0, videoAudioSource);
            
            GameObject videoGO = new GameObject("SeesayVideo");
            videoGO.transform.SetParent(canvas.transform, false);
            videoImage = videoGO.AddComponent<RawImage>();
            videoImage.texture = videoTexture;
            // Fully transparent until TriggerScreamer sets alpha to 1.
            videoImage.color = new Color(1f, 1f, 1f, 0f);
            RectTransform rect = videoGO.GetComponent<RectTransform>();
            // Anchors stretched across the whole canvas with zero size delta make the image fill
            // the screen.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }
        
        private void OnVideoFinished(VideoPlayer vp)
        {
            videoFinished = true;
        }

        /// <summary>
        /// Returns null when the file is missing; every clip is null-checked before Play, so a
        /// missing file only silences that cue.
        /// </summary>
        private AudioClip LoadAudioClip(string filename)
        {
            string path = Path.Combine(modFolder, filename);
            if (!File.Exists(path))
            {
                Debug.LogError($"Seesay Entity: звук не найден — {path}");
                return null;
            }
            using (WWW www = new WWW("file://" + path))
            {
                // Spins until the request finishes, so each clip is fully loaded by the time Start
                // returns.
                while (!www.isDone) { }
                return www.GetAudioClip(false, false, AudioType.MPEG);
            }
        }
        
        private void LoadSprites()
        {
            closedSprite = LoadSprite("closed.png");
            flashedSprite = LoadSprite("flashed.png");
            for (int i = 0; i < 10; i++)
                animSprites[i] = LoadSprite($"anim{i + 1}.png");
        }

        /// <summary>
        /// Returns null when the file is missing; most call sites skip a null sprite and keep the
        /// previous one.
        /// </summary>
        private Sprite LoadSprite(string filename)
        {
            string path = Path.Combine(modFolder, filename);
            if (!File.Exists(path))
            {
                Debug.LogError($"Seesay Entity: файл не найден — {path}");
                return null;
            }
            byte[] data = File.ReadAllBytes(path);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the image, and the
            // rect then covers it with a centred pivot.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(data);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
        
        void Update()
        {
            // No local player means nothing is ticked at all, including the landing-edge tracking
            // below.
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return;

            // Сброс и рандомизация чанса при появлении корабля
            bool isLanded = StartOfRound.Instance != null &&
                           StartOfRound.Instance.shipHasLanded &&
                           StartOfRound.Instance.currentLevel != null &&
                           StartOfRound.Instance.currentLevel.sceneName != "CompanyBuilding";
            
            // Rising edge, once per landing: roll is 0–99, and the entity is allowed when roll is
            // below the clamped chance. With chance 25, rolls 0–24 pass (25%); with 0 none pass;
            // with 100 all pass.
            if (isLanded && !wasLanded)
            {
                int roll = Random.Range(0, 100);
                bool quotaOk = TimeOfDay.Instance != null && TimeOfDay.Instance.timesFulfilledQuota >= 1;
                seesayAllowedThisRound = quotaOk && roll < Mathf.Clamp(Plugin.SeesaySpawnChance.Value, 0, 100);
                
                Debug.Log($"Seesay DEBUG: новый раунд! " +
                    $"Шанс={Plugin.SeesaySpawnChance.Value}%, " +
                    $"выпало={roll}, " +
                    $"вторая квота достигнута={quotaOk}, " +
                    $"Seesay разрешена={seesayAllowedThisRound}");
            }
            // Falling edge, on takeoff or when the level becomes CompanyBuilding: permission is
            // revoked and ForceHide resets state and rolls a new spawn delay.
            if (!isLanded && wasLanded)
            {
                seesayAllowedThisRound = false;
                ForceHide();
            }
            // Stored last so the next frame can compare and detect exactly one rising or falling
            // edge.
            wasLanded = isLanded;
            
            // Ищем камеру только когда нужно, НЕ в каждом кадре
            if (mainCamera == null)
            {
                // The camera is looked up by the name MainCamera and cached; once Unity destroys
                // it, the reference compares equal to null and the search runs again.
                foreach (Camera cam in Camera.allCameras)
                {
                    if (cam.isActiveAndEnabled && cam.name == "MainCamera")
                    {
                        mainCamera = cam;
                        break;
                    }
                }
            }
            
            // Игрок мёртв
            if (player.isPlayerDead)
            {
                // The timer does not advance while dead; hiding happens only if something is
                // currently showing.
                if (currentState != SeesayState.Hidden) 
                    ForceHide();
            }
            // Игрок не в игре
            else if (!IsPlayerInGame())
            {
                // Covers being inside the ship room, among other cases, so walking into the ship
                // during any active state also calls ForceHide.
                if (currentState != SeesayState.Hidden) 
                    ForceHide();
            }
            // Кулдаун после добивания фонарём
            else if (isOnCooldown)
            {
                // The state machine is frozen during the cooldown; when it expires, the timer
                // restarts from zero against a newly rolled spawn delay.
                cooldownTimer += Time.deltaTime;
                if (cooldownTimer >= cooldownTime)
                {
                    isOnCooldown = false;
                    cooldownTimer = 0f;
                    timer = 0f;
                    nextAppearTime = Random.Range(
                        Plugin.SeesayMinSpawnTime.Value,
                        Plugin.SeesayMaxSpawnTime.Value);
                }
            }
            // Основная логика 
            else
            {
                // Every transition resets timer, so it always measures time spent in the current
                // state.
                timer += Time.deltaTime;
                
                switch (currentState)
                {
                    case SeesayState.Hidden:
                        // Both gates are needed: the per-round permission and the rolled delay.
                        if (seesayAllowedThisRound && timer >= nextAppearTime)
                            Appear(player);
                        break;

                    case SeesayState.Following:
                        UpdateFollowingPosition(player);
                        // followDuration was rolled from config in Appear.
                        if (timer >= followDuration)
                            StartOpening();
                        break;
                        
                    case SeesayState.Opening:
                        // The Opening shake is added in world X and Y around the frozen base,
                        // unlike the camera-relative jitter used while flying.
                        seesayObject.transform.position = frozenWorldPos + shakeOffset;
                        if (mainCamera != null)
                        {
                            Vector3 direction = mainCamera.transform.position - seesayObject.transform.position;
                            // The length guard keeps LookRotation from getting a near-zero vector
                            // when the camera sits on the sprite.
                            if (direction.sqrMagnitude > 0.001f)
                            {
                                seesayObject.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                            }
                        }
                        AnimateOpening(player);
                        break;
                        
                    case SeesayState.Flying:
                        // After a flash the state stays Flying but movement stops; the flashed
                        // sprite holds for 0.5 s and then Hide starts the cooldown.
                        if (isFlashed)
                        {
                            flashedTimer += Time.deltaTime;
                            if (flashedTimer >= 0.5f)
                                Hide();
                            return;
                        }
                        // FlyTowardsPlayer can switch to Screamer or set isFlashed;
                        // UpdateFlyingShake still sets the shaken position on this frame.
                        FlyTowardsPlayer(player);
                        UpdateFlyingShake();
                        break;
                    case SeesayState.Screamer:
                        // The overlay stays opaque until the loop-point event reports the end of
                        // the video.
                        if (videoFinished)
                        {
                            videoImage.color = new Color(1, 1, 1, 0);
                            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                            if (localPlayer != null)
                            {
                                // The Harmony postfix below runs inside this call and, for an
                                // owning player, calls ForceHide; the Hide that follows then still
                                // leaves a cooldown set.
                                localPlayer.KillPlayer(
                                    Vector3.zero,
                                    true,
                                    CauseOfDeath.Unknown,
                                    1);
                            }

                            Hide();
                        }
                        break;
                }
                
                // Тряска - только в активных состояниях
                if (currentState == SeesayState.Following || currentState == SeesayState.Opening)
                {
                    UpdateShake();
                }
            }
        }
        
        /// <summary>
        /// Exponential smoothing: each frame closes 1 - e^(-3·dt) of the gap. At dt = 1/60 that is
        /// about 4.9%, and after one second about 5% of the gap remains at any frame rate.
        /// </summary>
        private void UpdateFollowingPosition(PlayerControllerB player)
        {
            if (mainCamera == null || seesayObject == null) return;
            
            Vector3 cameraPos = mainCamera.transform.position;
            Vector3 cameraForward = mainCamera.transform.forward;
            Vector3 targetPos = cameraPos + cameraForward * distanceFromCamera;
            
            float lerpSpeed = 3f;
            seesayObject.transform.position = Vector3.Lerp(
                seesayObject.transform.position,
                targetPos,
                1f - Mathf.Exp(-lerpSpeed * Time.deltaTime)
            );

            Vector3 direction = mainCamera.transform.position - seesayObject.transform.position;
            if (direction.sqrMagnitude > 0.001f)
                seesayObject.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        }
        
        private void UpdateShake()
        {
            shakeTimer += Time.deltaTime;
            // New offsets of up to ±0.05 on x and y are picked at most once per interval and held
            // in between.
            if (shakeTimer >= shakeSpeed)
            {
                shakeTimer = 0f;
                shakeOffset = new Vector3(
                    Random.Range(-0.05f, 0.05f),
                    Random.Range(-0.05f, 0.05f),
                    0f
                );
            }
        }
        
        /// <summary>
        /// Animation counters are reset here so a later appearance replays from frame 0.
        /// </summary>
        private void StartOpening()
        {
            currentState = SeesayState.Opening;
            timer = 0f;
            animFrame = 0;
            animTimer = 0f;
            animPaused = false;

            if (mainCamera != null)
            {
                // Removing the current offset gives a base that Opening re-shakes; without a
                // camera, the previous frozen value is kept.
                frozenWorldPos = seesayObject.transform.position - shakeOffset;
            }
            if (animSprites[0] != null)
                spriteRenderer.sprite = animSprites[0];
        }
       
        /// <summary>
        /// Advances one frame per 0.0667 s (about 15 fps). Frame 1 plays Open1; frame 3 holds 0.2 s
        /// and then plays Open2; frames 4–9 follow, and frame 10 starts flying, roughly 0.87 s in
        /// all. Resetting animTimer to zero drops the leftover time, so frames never run faster
        /// than this.
        /// </summary>
        private void AnimateOpening(PlayerControllerB player)
        {
            if (animPaused)
            {
                animPauseTimer += Time.deltaTime;
                if (animPauseTimer >= 0.2f)
                {
                    // After the hold, the next tick moves from frame 3 to 4.
                    animPaused = false;
                    animPauseTimer = 0f;
                    if (open2Clip != null)
                    {
                        audioSource.clip = open2Clip;
                        audioSource.Play();
                    }
                }
                return;
            }
            
            animTimer += Time.deltaTime;
            if (animTimer >= 0.0667f)
            {
                animTimer = 0f;
                animFrame++;
                
                if (animFrame == 1 && open1Clip != null)
                {
                    audioSource.clip = open1Clip;
                    audioSource.Play();
                }
                
                if (animFrame == 3)
                {
                    animPaused = true;
                    spriteRenderer.sprite = animSprites[3];
                }
                else if (animFrame >= 10)
                {
                    StartFlying(player);
                }
                else
                {
                    if (animSprites[animFrame] != null)
                        spriteRenderer.sprite = animSprites[animFrame];
                }
            }
        }

        private void StartFlying(PlayerControllerB player)
        {
            // Flight starts from the current sprite position, including any Opening shake at that
            // moment.
            flyingBasePosition = seesayObject.transform.position;
            flyingShakeTimer = 0f;
            previousFlyingShakeOffset = Vector3.zero;
            currentState = SeesayState.Flying;
            timer = 0f;
            
            if (attackClip != null)
            {
                audioSource.clip = attackClip;
                audioSource.Play();
            }
            if (flyingClip != null)
            {
                // All three audio sources share this component's GameObject, so this moves them
                // together to the sprite.
                flyingAudioSource.transform.position = seesayObject.transform.position;
                flyingAudioSource.clip = flyingClip;
                flyingAudioSource.Play();
            }
        }
        
        private void FlyTowardsPlayer(PlayerControllerB player)
        {
            if (mainCamera == null) return;
            
            Vector3 targetPos = mainCamera.transform.position;

            // ДВИЖЕНИЕ К ИГРОКУ
            flyingBasePosition = Vector3.MoveTowards(
                flyingBasePosition,
                targetPos,
                Plugin.SeesaySpeed.Value * Time.deltaTime
            );
            seesayObject.transform.position = flyingBasePosition;

            Vector3 direction = targetPos - flyingBasePosition;
            if (direction.sqrMagnitude > 0.001f)
            {
                seesayObject.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            }
            
            // The flash test comes before the contact test, so a flash on the same frame as
            // contact wins.
            if (IsFlashlightAimingAtSeesay(player))
            {
                TriggerFlashed();
                return;
            }

            float distToPlayer = Vector3.Distance(flyingBasePosition, targetPos);
            
            // The train loop plays only within 10 m while enabled, and it is stopped when either
            // condition fails, including when the setting is turned off mid-flight.
            if (Plugin.SeesayEnableTrainSound.Value && distToPlayer < 10f)
            {
                if (trainClip != null && !trainAudioSource.isPlaying)
                {
                    trainAudioSource.clip = trainClip;
                    trainAudioSource.Play();
                }
            }
            else
            {
                if (trainAudioSource.isPlaying)
                    trainAudioSource.Stop();
            }
            // Both statements set the same shared transform, keeping the 3D loops on the unshaken
            // flight path.
            trainAudioSource.transform.position = flyingBasePosition;
            flyingAudioSource.transform.position = flyingBasePosition;

            // Contact is measured from the unshaken base; under 0.5 m starts the video.
            if (distToPlayer < 0.5f)
            {
                TriggerScreamer();
            }
        }
        private void TriggerScreamer()
        {
            // Clearing the flag before Play makes only this playback's end count.
            currentState = SeesayState.Screamer;
            videoFinished = false;
            
            seesayObject.SetActive(false);
            
            string videoPath = Path.Combine(modFolder, "Death.mp4");
            
            videoPlayer.url = "file://" + videoPath;
            
            // Muting comes before Play, so the video's own source, excluded by reference, is the
            // only sound left.
            MuteGameAudio();
            videoPlayer.Play();
            videoImage.color = new Color(1, 1, 1, 1);
            
            flyingAudioSource.Stop();
            trainAudioSource.Stop();
        }
        
        /// <summary>
        /// The state does not change here; the isFlashed branch in Update times the 0.5 s hold, and
        /// the train loop runs until Hide stops it.
        /// </summary>
        private void TriggerFlashed()
        {
            // Проиграть звук Flashed и поменять спрайт
            if (flashedClip != null)
            {
                audioSource.clip = flashedClip;
                audioSource.Play();
            }
            isFlashed = true;
            flashedTimer = 0f;

            if (flashedSprite != null)
                spriteRenderer.sprite = flashedSprite;

            flyingAudioSource.Stop();
        }
        
        private bool CheckFlashlightCondition(PlayerControllerB player)
        {
            foreach (var item in player.ItemSlots)
            {
                if (item != null && item is FlashlightItem)
                    return true;
            }

            if (player.currentlyHeldObjectServer != null &&
                    player.currentlyHeldObjectServer is FlashlightItem)
                return true;
                
            return false;
        }
        
        /// <summary>
        /// Aim is judged only by screen position: the sprite must be in front of the camera (z &gt;
        /// 0) and inside the central 60% box, e.g. viewport (0.5, 0.5) passes and (0.1, 0.5) fails.
        /// Any flashlight that is on counts, whether in a slot, the item-only slot or the hand.
        /// </summary>
        private bool IsFlashlightAimingAtSeesay(PlayerControllerB player)
        {
            if (mainCamera == null || seesayObject == null) return false;
            
            // Где Seesay в экранных координатах
            Vector3 seesayScreenPos = mainCamera.WorldToViewportPoint(seesayObject.transform.position);
            
            // Проверяем выводится ли Seesay в нужной области
            bool seesayVisible = seesayScreenPos.z > 0 && 
                                seesayScreenPos.x > 0.2f && 
                                seesayScreenPos.x < 0.8f &&
                                seesayScreenPos.y > 0.2f && 
                                seesayScreenPos.y < 0.8f;
            
            if (!seesayVisible)
                return false;
            
            // Проверяем есть ли фонарик в ItemSlots и включен ли
            foreach (var item in player.ItemSlots)
            {
                if (item is FlashlightItem flashlight && flashlight.isBeingUsed)
                    return true;
            }
            
            // Проверяем ItemOnlySlot
            if (player.ItemOnlySlot is FlashlightItem onlySlotFlashlight && onlySlotFlashlight.isBeingUsed)
            {
                return true;
            }
            
            // Проверяем currentlyHeldObjectServer
            if (player.currentlyHeldObjectServer is FlashlightItem heldFlashlight && heldFlashlight.isBeingUsed)
            {
                return true;
            }
            
            return false;
        }

        private void Appear(PlayerControllerB player)
        {
            // Spawns straight ahead of the camera; without one, the sprite keeps its last
            // position.
            if (mainCamera != null)
            {
                seesayObject.transform.position = 
                    mainCamera.transform.position + 
                    mainCamera.transform.forward * distanceFromCamera;
                    
                seesayObject.transform.rotation = Quaternion.LookRotation(
                    mainCamera.transform.position - seesayObject.transform.position,
                    Vector3.up
                );
            }
            
            // Resetting the timer here makes the Following check measure time since appearing.
            currentState = SeesayState.Following;
            timer = 0f;
            seesayObject.transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);
            followDuration = Random.Range(
                Plugin.SeesayMinFollowTime.Value,
                Plugin.SeesayMaxFollowTime.Value);
            if (closedSprite != null)
                spriteRenderer.sprite = closedSprite;
            seesayObject.SetActive(true);

            if (appearClip != null)
            {
                audioSource.clip = appearClip;
                audioSource.Play();
            }
        }

        /// <summary>
        /// Used after a flash and after the video; it arms the cooldown but leaves the 2D one-shot
        /// playing and does not roll a spawn delay, which happens when the cooldown ends.
        /// </summary>
        private void Hide()
        {
            RestoreGameAudio();
            currentState = SeesayState.Hidden;
            timer = 0f;
            seesayObject.SetActive(false);
            isFlashed = false;
            
            // Устанавливаем КД только после фонарика или ухода
            isOnCooldown = true;
            cooldownTimer = 0f;
            cooldownTime = Plugin.SeesayCooldownTime.Value;
            flyingAudioSource.Stop();
            trainAudioSource.Stop();
        }
        
        /// <summary>
        /// Full reset without a cooldown: clears flash and animation state, rolls a new spawn
        /// delay, stops every sound and the video, and hides the overlay. It is called on death, on
        /// leaving the level or ship, and from the KillPlayer patch.
        /// </summary>
        public void ForceHide()
        {
            RestoreGameAudio();
            currentState = SeesayState.Hidden;
            timer = 0f;
            seesayObject.SetActive(false);
            isFlashed = false;
            flashedTimer = 0f;
            animPaused = false;
            animTimer = 0f;
            animFrame = 0;
            
            isOnCooldown = false;
            cooldownTimer = 0f;
            
            nextAppearTime = Random.Range(
                Plugin.SeesayMinSpawnTime.Value,
                Plugin.SeesayMaxSpawnTime.Value);
            
            audioSource.Stop();
            flyingAudioSource.Stop();
            trainAudioSource.Stop();

            if (videoPlayer != null) videoPlayer.Stop();
            if (videoImage != null) videoImage.color = new Color(1, 1, 1, 0);
            
            videoFinished = false;
        }

        /// <summary>
        /// Lighter reset: it leaves audio, video, muting and animation counters as they are.
        /// </summary>
        public void ResetSeesay()
        {
            currentState = SeesayState.Hidden;
            timer = 0f;
            nextAppearTime = Random.Range(
                Plugin.SeesayMinSpawnTime.Value,
                Plugin.SeesayMaxSpawnTime.Value);
            seesayObject.SetActive(false);
            isOnCooldown = false;
            cooldownTimer = 0f;
        }

        /// <summary>
        /// All of these must hold: alive, not on CompanyBuilding, at least one quota fulfilled when
        /// TimeOfDay exists, outside the ship room, and ship landed.
        /// </summary>
        private bool IsPlayerInGame()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return false;
            if (player.isPlayerDead) return false;
            if (StartOfRound.Instance?.currentLevel?.sceneName == "CompanyBuilding") return false;
            if (TimeOfDay.Instance != null && TimeOfDay.Instance.timesFulfilledQuota < 1) return false;
            return !player.isInHangarShipRoom && StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded;
        }
        
        private void OnDestroy()
        {
            // Restoring first gives muted sources their volumes back even if the object is
            // destroyed mid-video.
            RestoreGameAudio();

            if (videoPlayer != null)
            {
                // Unsubscribing stops the player from calling back into this destroyed component.
                videoPlayer.loopPointReached -= OnVideoFinished;
                videoPlayer.Stop();
                videoPlayer.targetTexture = null;
            }
            
            if (canvasObject != null)
            {
                Destroy(canvasObject);
                canvasObject = null;
            }
            
            if (videoTexture != null)
            {
                // Release frees the texture's GPU memory before the asset itself is destroyed.
                videoTexture.Release();
                Destroy(videoTexture);
                videoTexture = null;
            }
            
            if (seesayObject != null)
            {
                Destroy(seesayObject);
                seesayObject = null;
            }
        }
        
        private void MuteGameAudio()
        {
            // The flag makes repeat calls no-ops, so stored volumes are never overwritten with
            // zeros.
            if (gameAudioMuted) return;
            
            mutedAudioSources.Clear();
            
            foreach (AudioSource src in Object.FindObjectsOfType<AudioSource>())
            {
                // Sources already at zero are skipped; e.g. one at 0.7 is stored as 0.7 and set to
                // 0. Only sources that exist at this moment are recorded.
                if (src == null || src == videoAudioSource || src.volume == 0f) continue;
                mutedAudioSources[src] = src.volume;
                src.volume = 0f;
            }
            
            gameAudioMuted = true;
        }

        private void RestoreGameAudio()
        {
            if (!gameAudioMuted) return;
            // Entries whose source has been destroyed compare equal to null and are skipped.
            foreach (var kvp in mutedAudioSources)
            {
                if (kvp.Key != null)
                    kvp.Key.volume = kvp.Value;
            }
            mutedAudioSources.Clear();
            gameAudioMuted = false;
        }
        
        private void UpdateFlyingShake()
        {
            if (seesayObject == null || mainCamera == null) return;
            
            flyingShakeTimer += Time.deltaTime;
            
            if (flyingShakeTimer >= (1f / flyingShakeSpeed))
            {
                flyingShakeTimer = 0f;
                flyingShakeOffset = new Vector3(
                    Random.Range(-flyingShakeStrength, flyingShakeStrength),
                    Random.Range(-flyingShakeStrength, flyingShakeStrength),
                    0f
                );
                flyingRotationOffset = Random.Range(-flyingRotationStrength, flyingRotationStrength);
            }
            
            // The jitter uses the camera's right and up axes, so it always moves in the screen
            // plane regardless of view direction.
            Vector3 shakeWorldOffset = mainCamera.transform.right * flyingShakeOffset.x
                                     + mainCamera.transform.up * flyingShakeOffset.y;
            seesayObject.transform.position = flyingBasePosition + shakeWorldOffset;
            
            Vector3 direction = mainCamera.transform.position - seesayObject.transform.position;
            if (direction.sqrMagnitude > 0.001f)
            {
                Quaternion lookRot = Quaternion.LookRotation(direction, Vector3.up);
                // The random roll is applied after the look rotation, so it tilts the sprite
                // around its facing axis by ±5 degrees.
                seesayObject.transform.rotation = lookRot * Quaternion.Euler(0, 0, flyingRotationOffset);
            }
        }
    }
    
    /// <summary>
    /// The postfix runs after every KillPlayer call; IsOwner limits it to the owning player
    /// instance, and FindObjectOfType returns the first behaviour found, or null, in which case
    /// nothing happens.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    public class SeesayDeathPatch
    {
        static void Postfix(PlayerControllerB __instance)
        {
            if (!__instance.IsOwner) return;
            
            SeesayBehaviour seesay = Object.FindObjectOfType<SeesayBehaviour>();
            if (seesay == null) return;
            
            seesay.ForceHide();
        }
    }
}
