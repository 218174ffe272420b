/*
 * Runs a screen-overlay entity for the local player, driven each frame by a state machine in
 * Update. Start loads sprites and MP3 clips from a Kookoo folder beside the assembly and builds
 * the overlay canvases. Each landing on a moon other than the company building rolls a spawn
 * chance. If it passes, then after a random delay the entity shows a target number, counts up to
 * it and plays a closing animation. If the player is holding an item at that point, a two-second
 * death effect runs and the player is killed. Otherwise the entity hides and a cooldown runs. A
 * Harmony prefix on the HUD scan handler can also trigger a short scan attack that blocks scanning
 * for a configured time.
 */
using GameNetcodeStuff;
using LethalGrace;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace KookooEntity
{
    public class KookooBehaviour : MonoBehaviour
    {
        private GameObject deathCanvas;
        private Sprite lastClosingSprite;
        private AudioClip rememberClip;
        private AudioClip countClip;
        private AudioClip checkClip;
        private AudioClip killClip;
        private AudioSource rememberSource;
        private AudioSource countSource;
        private AudioSource checkSource;
        private AudioSource killSource;
        /// <summary>
        /// Starting pitch of the count sound. UpdateCounting raises it linearly, so it reaches 0.7
        /// + 0.6 = 1.3 on the final count.
        /// </summary>
        private float basePitch = 0.7f;
        /// <summary>
        /// Makes CheckCondition run exactly once per HoldingClose phase. StartClosing and ForceHide
        /// clear it so the next cycle can check again.
        /// </summary>
        private bool conditionChecked = false;
        private AudioClip LoadAudioClip(string filename)
        {
            // Returns null when the file is missing. Every caller checks the clip for null before
            // assigning it to a source, so a missing sound only silences that cue.
            string path = Path.Combine(modFolder, filename);
            if (!File.Exists(path))
            {
                Debug.LogError($"Kookoo Entity: звук не найден — {path}");
                return null;
            }
            using (WWW www = new WWW("file://" + path))
            {
                // Spins until the request completes, so the clip is fully loaded before Start
                // continues.
                while (!www.isDone) { }
                return www.GetAudioClip(false, false, AudioType.MPEG);
            }
        }
        /// <summary>
        /// States advance in declaration order: Hidden, Appearing, Counting, WaitingClosing,
        /// Closing, HoldingClose. Hide or ForceHide returns to Hidden.
        /// </summary>
        private enum KookooState { Hidden, Appearing, Counting, WaitingClosing, Closing, HoldingClose }
        private KookooState currentState = KookooState.Hidden;
        /// <summary>
        /// Time spent in the current state, shared by all states. Each transition resets it to
        /// zero. In Hidden it is compared against nextAppearTime, and in Appearing and
        /// WaitingClosing against fixed or configured durations.
        /// </summary>
        private float timer = 0f;
        private float nextAppearTime = 0f;
        private bool wasOnMoon = false;
        /// <summary>
        /// Set once per landing by the spawn-chance roll in Update. While false, the Hidden state
        /// never calls Appear.
        /// </summary>
        private bool kookooAllowedThisRound = false;
        private GameObject rootObject;
        private UnityEngine.UI.Image bodyImage;
        private UnityEngine.UI.Image particlesImage;
        /// <summary>
        /// Index 0 shows the tens digit and index 1 the ones digit. UpdateDigits decides which of
        /// them are visible.
        /// </summary>
        private UnityEngine.UI.Image[] digitImages = new UnityEngine.UI.Image[2];
        private Sprite particlesSprite;
        private Sprite errorSprite;
        /// <summary>
        /// Array sizes match the file counts loaded in LoadSprites. Any entry can be null when its
        /// file is missing, which is why every sprite assignment checks for null.
        /// </summary>
        private Sprite[] rememberSprites = new Sprite[2];
        private Sprite[] numSprites = new Sprite[10];
        private Sprite[] countSprites = new Sprite[6];
        private Sprite[] closingSprites = new Sprite[4];
        /// <summary>
        /// Makes the death animation also scatter error sprites, starting one second in.
        /// CheckCondition sets it, and the end of the death animation or ForceHide clears it.
        /// </summary>
        private bool shouldSpawnErrorSprites = false;
        private float errorSpriteSpawnTimer = 0f;
        private List<GameObject> errorSpriteInstances = new List<GameObject>();
        /// <summary>
        /// Full-screen copies of the final closing frame created during the death animation. They
        /// are destroyed and the list is cleared when the animation ends or ForceHide runs.
        /// </summary>
        private List<GameObject> deathCopies = new List<GameObject>();
        private bool deathAnimPlaying = false;
        private float deathTimer = 0f;
        private float copyTimer = 0f;
        /// <summary>
        /// While true, Update returns right after the cooldown step, so the state machine and death
        /// animation are skipped. Hide sets it, and it clears once cooldownTime elapses.
        /// </summary>
        private bool isOnCooldown = false;
        private float cooldownTimer = 0f;
        private float cooldownTime = 0f;
        private float bodyAnimTimer = 0f;
        private int bodyAnimFrame = 0;
        private float countAnimTimer = 0f;
        private int countAnimFrame = 0;
        private bool countAnimPlaying = false;
        private float closingAnimTimer = 0f;
        private int closingAnimFrame = 0;
        private float particlesTimer = 0f;
        /// <summary>
        /// Starts at 0, so the first UpdateParticles call in Counting shows the particles at once.
        /// </summary>
        private float particlesInterval = 0f;
        private bool particlesVisible = false;
        private float particlesVisibleTimer = 0f;
        private int targetNumber = 0;
        private int currentCount = 0;
        private float countTimer = 0f;
        private float shakeTimer = 0f;
        /// <summary>
        /// Anchored position chosen on each appearance and each count. Shake jitters around it, so
        /// the offsets never accumulate.
        /// </summary>
        private Vector2 basePosition = Vector2.zero;
        /// <summary>
        /// Shared with KookooScanPatch through IsScanBlocked. The timer in Update clears it after
        /// the configured scan-block duration.
        /// </summary>
        private bool scanBlocked = false;
        private float scanBlockTimer = 0f;
        private AudioSource scanDamageSource;
        private AudioSource scanErrorSource;
        private AudioClip scanDamageClip;
        private AudioClip scanErrorClip;
        private GameObject scanAttackRoot;
        private UnityEngine.UI.Image scanAttackBodyImage;
        private UnityEngine.UI.Image scanAttackParticlesImage;
        private bool scanAttackPlaying = false;
        private float scanAttackTimer = 0f;
        private string modFolder;

        private void Start()
        {
            // modFolder must be set before LoadSprites and LoadAudioClip, because both combine it
            // with the file name.
            modFolder = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Kookoo");
            Debug.Log("Kookoo Entity: папка ресурсов — " + modFolder);

            // Only logs the problem. Loading continues, and each missing file then logs its own
            // error and yields null.
            if (!Directory.Exists(modFolder))
            {
                Debug.LogError("Kookoo Entity: папка Kookoo не найдена — " + modFolder);
            }

            // Must run before CreateOverlay, which puts particlesSprite and closingSprites[3] onto
            // the scan-attack images.
            LoadSprites();
            rememberClip = LoadAudioClip("remember.mp3");
            countClip = LoadAudioClip("count.mp3");
            checkClip = LoadAudioClip("check.mp3");
            killClip = LoadAudioClip("kill.mp3");
            rememberSource = gameObject.AddComponent<AudioSource>();
            rememberSource.loop = false;
            rememberSource.playOnAwake = false;
            countSource = gameObject.AddComponent<AudioSource>();
            countSource.loop = false;
            countSource.playOnAwake = false;
            checkSource = gameObject.AddComponent<AudioSource>();
            checkSource.loop = false;
            checkSource.playOnAwake = false;
            killSource = gameObject.AddComponent<AudioSource>();
            killSource.loop = false;
            killSource.playOnAwake = false;

            scanDamageClip = LoadAudioClip("scandamage.mp3");
            scanErrorClip = LoadAudioClip("scanerror.mp3");
            scanDamageSource = gameObject.AddComponent<AudioSource>();
            scanDamageSource.loop = false;
            scanDamageSource.playOnAwake = false;
            scanErrorSource = gameObject.AddComponent<AudioSource>();
            scanErrorSource.loop = false;
            scanErrorSource.playOnAwake = false;

            CreateOverlay();
            // Initial delay only. Update draws a new delay on every landing, after each cooldown
            // and in ForceHide.
            nextAppearTime = UnityEngine.Random.Range(
                Plugin.KookooMinSpawnTime.Value,
                Plugin.KookooMaxSpawnTime.Value
            );
        }

        private void LoadSprites()
        {
            rememberSprites[0] = LoadSprite("remember1.png");
            rememberSprites[1] = LoadSprite("remember2.png");
            for (int i = 0; i < 10; i++)
                numSprites[i] = LoadSprite($"num{i}.png");
            particlesSprite = LoadSprite("particles.png");
            for (int i = 0; i < 6; i++)
                countSprites[i] = LoadSprite($"count{i + 1}.png");
            for (int i = 0; i < 4; i++)
                closingSprites[i] = LoadSprite($"closing{i + 1}.png");
            errorSprite = LoadSprite("error.png");
        }

        private Sprite LoadSprite(string filename)
        {
            string path = Path.Combine(modFolder, filename);
            if (!File.Exists(path))
            {
                Debug.LogError($"Kookoo Entity: файл не найден — {path}");
                return null;
            }

            byte[] fileData = File.ReadAllBytes(path);
            // A 2x2 placeholder texture. LoadImage replaces its size with the decoded image's real
            // dimensions, so the sprite rect below covers the whole picture.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(fileData);
            // The pivot is centered, and the rect spans the full loaded texture.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private void Update()
        {
            GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            StartOfRound startOfRound = StartOfRound.Instance;

            // True only while the ship has landed on a level other than the company building.
            // Comparing it with wasOnMoon detects the start and end of each round.
            bool isOnMoon = startOfRound != null
                && startOfRound.currentLevel != null
                && startOfRound.currentLevel.sceneName != "CompanyBuilding"
                && startOfRound.shipHasLanded;

            // Rising edge, so this runs once per landing. Example: with a chance of 25,
            // Range(0,100) gives 0–99 and 25 of those values pass. Clamping means 150 behaves like
            // 100 (always) and -5 behaves like 0 (never).
            if (isOnMoon && !wasOnMoon)
            {
                int roll = UnityEngine.Random.Range(0, 100);
                kookooAllowedThisRound = roll < Mathf.Clamp(Plugin.KookooSpawnChance.Value, 0, 100);
                Debug.Log($"Kookoo DEBUG: новый раунд! Шанс = {Plugin.KookooSpawnChance.Value}%, " +
                          $"выпало {roll}, Kookoo разрешён = {kookooAllowedThisRound}");
                timer = 0f;
                nextAppearTime = UnityEngine.Random.Range(
                    Plugin.KookooMinSpawnTime.Value,
                    Plugin.KookooMaxSpawnTime.Value
                );
            }

            // Falling edge when the ship takes off or the level unloads. It clears any visible
            // effects and the scan block so nothing carries into the next round.
            if (!isOnMoon && wasOnMoon)
            {
                Debug.Log("Kookoo DEBUG: раунд завершён");
                kookooAllowedThisRound = false;
                timer = 0f;
                ForceHide();
                ResetScanBlock();
            }

            wasOnMoon = isOnMoon;

            // Runs before the player check below, so a scan block still expires while the player
            // is in the ship or dead.
            if (scanBlocked)
            {
                scanBlockTimer += Time.deltaTime;
                if (scanBlockTimer >= Plugin.KookooScanBlockDuration.Value)
                {
                    scanBlocked = false;
                    scanBlockTimer = 0f;
                }
            }

            // The spawn timer is zeroed on every frame the player is dead, in the ship room or not
            // landed. The appearance delay therefore only counts continuous time spent in play,
            // and a death animation is cut off without a kill.
            if (localPlayer == null || !IsPlayerInGame())
            {
                if (currentState != KookooState.Hidden || deathAnimPlaying || scanAttackPlaying) ForceHide();
                timer = 0f;
                return;
            }

            // Runs alongside the rest of Update. The jitter is added to the current position every
            // frame, so the attack drifts as a random walk for 0.5 seconds and is then hidden.
            if (scanAttackPlaying)
            {
                scanAttackTimer += Time.deltaTime;

                if (scanAttackRoot != null)
                {
                    RectTransform rt = scanAttackRoot.GetComponent<RectTransform>();
                    float jitterX = UnityEngine.Random.Range(-35f, 35f);
                    float jitterY = UnityEngine.Random.Range(-35f, 35f);
                    rt.anchoredPosition += new Vector2(jitterX, jitterY);
                }

                if (scanAttackTimer >= 0.5f)
                {
                    scanAttackPlaying = false;
                    scanAttackTimer = 0f;
                    if (scanAttackRoot != null) scanAttackRoot.SetActive(false);
                }
            }

            // The return skips everything below, so no new appearance or death animation can start
            // during the cooldown. When the cooldown ends, a fresh random delay is drawn.
            if (isOnCooldown)
            {
                cooldownTimer += Time.deltaTime;
                if (cooldownTimer >= cooldownTime)
                {
                    isOnCooldown = false;
                    cooldownTimer = 0f;
                    timer = 0f;
                    nextAppearTime = UnityEngine.Random.Range(
                        Plugin.KookooMinSpawnTime.Value,
                        Plugin.KookooMaxSpawnTime.Value
                    );
                }
                return;
            }

            // The death animation lasts two seconds and blocks the state machine through the
            // return at its end. The currentState value of HoldingClose is left untouched until
            // Hide runs.
            if (deathAnimPlaying)
            {
                deathTimer += Time.deltaTime;
                copyTimer += Time.deltaTime;

                // Error sprites start one second in. A 0.01 s threshold means roughly one sprite
                // per frame at normal frame rates, so the number spawned depends on the frame
                // rate.
                if (shouldSpawnErrorSprites && errorSprite != null && deathTimer >= 1f)
                {
                    errorSpriteSpawnTimer += Time.deltaTime;
                    if (errorSpriteSpawnTimer >= 0.01f)
                    {
                        errorSpriteSpawnTimer = 0f;
                        SpawnErrorSprite();
                    }
                }

                if (copyTimer >= 0.01f)
                {
                    copyTimer = 0f;
                    CreateDeathCopy();
                }

                // Tear-down happens before the kill: the canvas is hidden and all spawned copies
                // and error sprites are destroyed. Hide then starts the cooldown.
                if (deathTimer >= 2f)
                {
                    deathAnimPlaying = false;
                    shouldSpawnErrorSprites = false;
                    deathCanvas.SetActive(false);

                    foreach (var copy in deathCopies)
                        if (copy != null) UnityEngine.Object.Destroy(copy);
                    deathCopies.Clear();

                    foreach (var sprite in errorSpriteInstances)
                        if (sprite != null) UnityEngine.Object.Destroy(sprite);
                    errorSpriteInstances.Clear();

                    localPlayer.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 1, Vector3.zero, false);
                    Hide();
                }
                return;
            }

            timer += Time.deltaTime;

            // AnimateBody only acts in the Appearing state. This outer check just skips it while
            // hidden.
            if (currentState != KookooState.Hidden)
                AnimateBody();

            switch (currentState)
            {
                case KookooState.Hidden:
                    if (kookooAllowedThisRound && timer >= nextAppearTime)
                        Appear();
                    break;

                case KookooState.Appearing:
                    // Appearing lasts the configured duration while the target number is shown.
                    // StartCounting then resets the digits to 0.
                    if (timer >= Plugin.KookooAppearDuration.Value)
                        StartCounting();
                    break;

                case KookooState.Counting:
                    UpdateCounting();
                    UpdateParticles();
                    if (countAnimPlaying)
                        AnimateCount();
                    Shake();
                    break;

                case KookooState.WaitingClosing:
                    if (countAnimPlaying)
                        AnimateCount();
                    UpdateParticles();
                    Shake();
                    // After the last count, the final count animation and the shaking continue for
                    // one second before closing starts.
                    if (timer >= 1f)
                        StartClosing();
                    break;

                case KookooState.Closing:
                    AnimateClosing();
                    break;

                case KookooState.HoldingClose:
                    // HoldingClose persists until CheckCondition either hides the entity or starts
                    // the death animation. The flag stops a second check on later frames in
                    // between.
                    if (!conditionChecked)
                    {
                        conditionChecked = true;
                        CheckCondition();
                    }
                    break;
            }
        }

        private void AnimateBody()
        {
            if (currentState != KookooState.Appearing) return;

            bodyAnimTimer += Time.deltaTime;
            // A 0.0667 s period flips between the two remember frames about 15 times per second.
            if (bodyAnimTimer >= 0.0667f)
            {
                bodyAnimTimer = 0f;
                bodyAnimFrame = (bodyAnimFrame + 1) % 2;
                if (rememberSprites[bodyAnimFrame] != null)
                    bodyImage.sprite = rememberSprites[bodyAnimFrame];
            }
        }

        public bool IsScanBlocked() => scanBlocked;

        public void ResetScanBlock()
        {
            scanBlocked = false;
            scanBlockTimer = 0f;
        }

        public void PlayScanError()
        {
            if (scanErrorClip != null)
            {
                scanErrorSource.clip = scanErrorClip;
                scanErrorSource.Play();
            }
        }

        /// <summary>
        /// Called by the scan patch on each scan that is not already blocked. It does nothing while
        /// out of play, while blocked, while an attack is showing or when the overlay was never
        /// built.
        /// </summary>
        public void TryTriggerScanAttack()
        {
            if (!IsPlayerInGame()) return;
            if (scanBlocked || scanAttackPlaying) return;
            if (scanAttackRoot == null) return;

            int roll = UnityEngine.Random.Range(0, 100);
            // Example: a chance of 30 lets rolls 0–29 through, which is 30 of the 100 possible
            // values.
            if (roll >= Plugin.KookooScanAttackChance.Value) return;

            scanAttackPlaying = true;
            scanAttackTimer = 0f;
            // Blocking starts at the same moment as the attack. The patch reads this flag right
            // after the call, so the scan that triggered the attack is suppressed too.
            scanBlocked = true;
            scanBlockTimer = 0f;

            if (scanAttackBodyImage != null)
                scanAttackBodyImage.sprite = closingSprites[3];
            if (scanAttackParticlesImage != null)
                scanAttackParticlesImage.gameObject.SetActive(true);

            // Same placement range as the main entity: up to 500 horizontally and 250 vertically
            // from the screen center.
            float targetX = UnityEngine.Random.Range(-500f, 500f);
            float targetY = UnityEngine.Random.Range(-250f, 250f);
            RectTransform rt = scanAttackRoot.GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(targetX, targetY);

            scanAttackRoot.SetActive(true);

            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
            }

            if (scanDamageClip != null && scanDamageSource != null)
            {
                scanDamageSource.clip = scanDamageClip;
                scanDamageSource.Play();
            }
        }

        /// <summary>
        /// UpdateCounting shows frame 0, and this method steps through frames 1–5 every 0.0667 s.
        /// On the sixth tick it stops and keeps frame 5 shown, so one count animation takes about
        /// 0.4 s.
        /// </summary>
        private void AnimateCount()
        {
            countAnimTimer += Time.deltaTime;
            if (countAnimTimer >= 0.0667f)
            {
                countAnimTimer = 0f;
                countAnimFrame++;
                if (countAnimFrame >= 6)
                {
                    countAnimPlaying = false;
                    countAnimFrame = 0;
                    if (countSprites[5] != null)
                        bodyImage.sprite = countSprites[5];
                }
                else
                {
                    if (countSprites[countAnimFrame] != null)
                        bodyImage.sprite = countSprites[countAnimFrame];
                }
            }
        }

        /// <summary>
        /// StartClosing shows frame 0, and this method advances through frames 1–3. On the fourth
        /// tick it enters HoldingClose with frame 3 still shown, which is the sprite CheckCondition
        /// reuses for the death copies.
        /// </summary>
        private void AnimateClosing()
        {
            closingAnimTimer += Time.deltaTime;
            if (closingAnimTimer >= 0.0667f)
            {
                closingAnimTimer = 0f;
                closingAnimFrame++;
                if (closingAnimFrame >= 4)
                {
                    currentState = KookooState.HoldingClose;
                    timer = 0f;
                }
                else
                {
                    if (closingSprites[closingAnimFrame] != null)
                        bodyImage.sprite = closingSprites[closingAnimFrame];
                }
            }
        }

        /// <summary>
        /// Advances the count by one each configured interval. Each count plays the sound, updates
        /// the digits, jumps the entity to a new spot and restarts the count animation.
        /// </summary>
        private void UpdateCounting()
        {
            countTimer += Time.deltaTime;
            if (countTimer >= Plugin.KookooCountInterval.Value)
            {
                countTimer = 0f;
                currentCount++;

                if (countClip != null)
                {
                    countSource.clip = countClip;
                    countSource.Play();
                    // Pitch scales with progress. Example: with a target of 10, count 5 gives 0.7
                    // + 0.5 × 0.6 = 1.0, and count 10 gives 1.3. targetNumber is at least 1, so
                    // the division is safe.
                    countSource.pitch = basePitch + (currentCount / (float)targetNumber) * 0.6f;
                }

                UpdateDigits(currentCount);

                float x = UnityEngine.Random.Range(-500f, 500f);
                float y = UnityEngine.Random.Range(-250f, 250f);
                basePosition = new Vector2(x, y);
                rootObject.GetComponent<RectTransform>().anchoredPosition = basePosition;

                countAnimPlaying = true;
                countAnimFrame = 0;
                countAnimTimer = 0f;

                if (countSprites[0] != null)
                    bodyImage.sprite = countSprites[0];

                // Reaching the target hands off to WaitingClosing, which closes after one more
                // second.
                if (currentCount >= targetNumber)
                {
                    currentState = KookooState.WaitingClosing;
                    timer = 0f;
                }
            }
        }

        /// <summary>
        /// Alternates the particle overlay between 0.2 s visible and a hidden gap. The gap length
        /// is drawn at random from 0.1–1 s each time the overlay is shown, and is used for the
        /// following hidden period.
        /// </summary>
        private void UpdateParticles()
        {
            if (particlesVisible)
            {
                particlesVisibleTimer += Time.deltaTime;
                if (particlesVisibleTimer >= 0.2f)
                {
                    particlesVisible = false;
                    particlesImage.gameObject.SetActive(false);
                }
            }
            else
            {
                particlesTimer += Time.deltaTime;
                if (particlesTimer >= particlesInterval)
                {
                    particlesTimer = 0f;
                    particlesInterval = UnityEngine.Random.Range(0.1f, 1f);
                    particlesVisible = true;
                    particlesVisibleTimer = 0f;
                    particlesImage.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Every 0.05 s the entity is placed within ±5 of basePosition. It is not offset from its
        /// last jittered spot, so it stays put on average.
        /// </summary>
        private void Shake()
        {
            shakeTimer += Time.deltaTime;
            if (shakeTimer >= 0.05f)
            {
                shakeTimer = 0f;
                float offsetX = UnityEngine.Random.Range(-5f, 5f);
                float offsetY = UnityEngine.Random.Range(-5f, 5f);
                rootObject.GetComponent<RectTransform>().anchoredPosition
                    = new Vector2(basePosition.x + offsetX, basePosition.y + offsetY);
            }
        }

        /// <summary>
        /// The number must be in 0–99 because only two digit images exist. Values under 10 show a
        /// single centered digit. Example: 27 gives tens = 2 at x = -40 and ones = 7 at x = +40.
        /// </summary>
        private void UpdateDigits(int number)
        {
            if (number < 10)
            {
                digitImages[0].gameObject.SetActive(false);
                digitImages[1].gameObject.SetActive(true);
                digitImages[1].sprite = numSprites[number];
                digitImages[1].GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
            }
            else
            {
                int tens = number / 10;
                int ones = number % 10;
                digitImages[0].gameObject.SetActive(true);
                digitImages[1].gameObject.SetActive(true);
                digitImages[0].sprite = numSprites[tens];
                digitImages[1].sprite = numSprites[ones];
                digitImages[0].GetComponent<RectTransform>().anchoredPosition = new Vector2(-40f, 0f);
                digitImages[1].GetComponent<RectTransform>().anchoredPosition = new Vector2(40f, 0f);
            }
        }

        private void Appear()
        {
            currentState = KookooState.Appearing;
            timer = 0f;
            currentCount = 0;

            // The integer overload excludes the upper bound, so the target is 1–30. That always
            // fits the two-digit display.
            targetNumber = UnityEngine.Random.Range(1, 31);

            float x = UnityEngine.Random.Range(-500f, 500f);
            float y = UnityEngine.Random.Range(-250f, 250f);
            basePosition = new Vector2(x, y);
            rootObject.GetComponent<RectTransform>().anchoredPosition = basePosition;

            if (rememberClip != null)
            {
                rememberSource.clip = rememberClip;
                rememberSource.Play();
            }

            rootObject.SetActive(true);
            if (rememberSprites[0] != null)
                bodyImage.sprite = rememberSprites[0];

            // The target is shown while appearing. StartCounting later resets the display to 0
            // before counting up.
            UpdateDigits(targetNumber);
        }

        private void StartCounting()
        {
            currentState = KookooState.Counting;
            timer = 0f;
            countTimer = 0f;
            currentCount = 0;
            UpdateDigits(0);
            // Resets the pitch that UpdateCounting raised during the previous cycle.
            countSource.pitch = basePitch;
        }

        private void StartClosing()
        {
            // Cleared here so HoldingClose runs CheckCondition once for this cycle.
            conditionChecked = false;
            currentState = KookooState.Closing;
            closingAnimFrame = 0;
            closingAnimTimer = 0f;
            countAnimPlaying = false;
            digitImages[0].gameObject.SetActive(false);
            digitImages[1].gameObject.SetActive(false);
            particlesImage.gameObject.SetActive(false);

            if (checkClip != null)
            {
                checkSource.clip = checkClip;
                checkSource.Play();
            }
            if (closingSprites[0] != null)
                bodyImage.sprite = closingSprites[0];
        }

        /// <summary>
        /// Public, but Update calls it once per cycle from HoldingClose. Holding any item means the
        /// server-side held object is non-null, which starts the death animation. Empty hands, or
        /// no local player, simply hide the entity and start the cooldown.
        /// </summary>
        public void CheckCondition()
        {
            GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null)
            {
                Hide();
                return;
            }

            bool holdingItem = localPlayer.currentlyHeldObjectServer != null;

            if (holdingItem)
            {
                if (killClip != null)
                {
                    killSource.clip = killClip;
                    killSource.Play();
                }

                deathAnimPlaying = true;
                shouldSpawnErrorSprites = true;
                errorSpriteSpawnTimer = 0f;
                deathTimer = 0f;
                copyTimer = 0f;
                // The final closing frame is kept for CreateDeathCopy. rootObject stays active so
                // the entity remains visible beneath the death canvas, which sorts above it (200
                // vs 100).
                lastClosingSprite = closingSprites[3];
                deathCanvas.SetActive(true);
                rootObject.SetActive(true);
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Finds or creates a shared overlay canvas by name, sorted at 10000 so it draws above both
        /// the entity and death canvases. Only the sprite instances are destroyed later, so the
        /// canvas is reused across deaths.
        /// </summary>
        private void SpawnErrorSprite()
        {
            GameObject errorCanvas = GameObject.Find("KookooErrorSpriteCanvas");
            Canvas errorCanvasComp;

            if (errorCanvas == null)
            {
                errorCanvas = new GameObject("KookooErrorSpriteCanvas");
                errorCanvasComp = errorCanvas.AddComponent<Canvas>();
                errorCanvasComp.renderMode = RenderMode.ScreenSpaceOverlay;
                errorCanvasComp.sortingOrder = 10000;
            }
            else
            {
                errorCanvasComp = errorCanvas.GetComponent<Canvas>();
            }

            GameObject errorInstance = new GameObject("KookooErrorSprite");
            errorInstance.transform.SetParent(errorCanvasComp.transform, false);
            Image img = errorInstance.AddComponent<Image>();
            img.sprite = errorSprite;
            RectTransform rt = errorInstance.GetComponent<RectTransform>();
            // Sized to the sprite's native pixel dimensions.
            rt.sizeDelta = new Vector2(errorSprite.rect.width, errorSprite.rect.height);

            // The margins of 160 and 80 keep the random position away from the screen edges,
            // measured from the screen center.
            int x = UnityEngine.Random.Range(
                -Screen.width / 2 + 160,
                Screen.width / 2 - 160
            );
            int y = UnityEngine.Random.Range(
                -Screen.height / 2 + 80,
                Screen.height / 2 - 80
            );
            rt.anchoredPosition = new Vector2(x, y);

            errorSpriteInstances.Add(errorInstance);
        }

        /// <summary>
        /// Adds one 800x800 copy of the last closing frame at a random spot anywhere within the
        /// screen extents around the center. Update calls it about every frame for two seconds.
        /// </summary>
        private void CreateDeathCopy()
        {
            float x = UnityEngine.Random.Range(-Screen.width * 0.5f, Screen.width * 0.5f);
            float y = UnityEngine.Random.Range(-Screen.height * 0.5f, Screen.height * 0.5f);

            GameObject copy = new GameObject("KookooCopy");
            copy.transform.SetParent(deathCanvas.transform, false);
            Image img = copy.AddComponent<Image>();
            img.sprite = lastClosingSprite;
            RectTransform rt = copy.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(800f, 800f);
            rt.anchoredPosition = new Vector2(x, y);
            deathCopies.Add(copy);
        }

        /// <summary>
        /// Normal end of a cycle. It leaves the spawn delay alone and instead starts the configured
        /// cooldown; when that expires, Update draws a new delay. The two scan sources are not
        /// stopped here, unlike in ForceHide.
        /// </summary>
        private void Hide()
        {
            currentState = KookooState.Hidden;
            timer = 0f;
            rootObject.SetActive(false);
            isOnCooldown = true;
            cooldownTimer = 0f;
            cooldownTime = Plugin.KookooCooldownTime.Value;
            particlesImage.gameObject.SetActive(false);

            rememberSource.Stop();
            countSource.Stop();
            checkSource.Stop();
            killSource.Stop();
        }

        /// <summary>
        /// Resets all state at once without a cooldown and draws a new spawn delay. It is used on
        /// round end and whenever the player leaves play, and it null-checks everything, so it is
        /// harmless before CreateOverlay has run.
        /// </summary>
        public void ForceHide()
        {
            currentState = KookooState.Hidden;
            timer = 0f;
            nextAppearTime = UnityEngine.Random.Range(
                Plugin.KookooMinSpawnTime.Value,
                Plugin.KookooMaxSpawnTime.Value
            );

            isOnCooldown = false;
            cooldownTimer = 0f;
            deathAnimPlaying = false;
            shouldSpawnErrorSprites = false;
            deathTimer = 0f;
            copyTimer = 0f;
            scanAttackPlaying = false;
            scanAttackTimer = 0f;
            if (scanAttackRoot != null) scanAttackRoot.SetActive(false);
            conditionChecked = false;
            countAnimPlaying = false;
            particlesVisible = false;
            CancelInvoke("StartClosing");

            if (rootObject != null) rootObject.SetActive(false);
            if (particlesImage != null) particlesImage.gameObject.SetActive(false);
            if (deathCanvas != null) deathCanvas.SetActive(false);

            // Same tear-down as the end of the death animation, so an interrupted death leaves no
            // copies or error sprites on screen.
            foreach (var copy in deathCopies)
                if (copy != null) UnityEngine.Object.Destroy(copy);
            deathCopies.Clear();

            foreach (var sprite in errorSpriteInstances)
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
            errorSpriteInstances.Clear();

            if (rememberSource != null) rememberSource.Stop();
            if (countSource != null) countSource.Stop();
            if (checkSource != null) checkSource.Stop();
            if (killSource != null) killSource.Stop();
            if (scanDamageSource != null) scanDamageSource.Stop();
            if (scanErrorSource != null) scanErrorSource.Stop();
        }

        /// <summary>
        /// Public full reset. It clears everything through ForceHide and draws a spawn delay,
        /// replacing the one ForceHide already drew.
        /// </summary>
        public void ResetKookoo()
        {
            ForceHide();
            nextAppearTime = UnityEngine.Random.Range(
                Plugin.KookooMinSpawnTime.Value,
                Plugin.KookooMaxSpawnTime.Value
            );
            cooldownTimer = 0f;
        }

        /// <summary>
        /// Stricter than the isOnMoon check in Update: it also requires a living, controlled player
        /// who is outside the ship room. Both the per-frame logic and the scan attack use it as
        /// their gate.
        /// </summary>
        private bool IsPlayerInGame()
        {
            GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            StartOfRound startOfRound = StartOfRound.Instance;

            if (localPlayer == null || startOfRound == null) return false;
            if (localPlayer.isPlayerDead || !localPlayer.isPlayerControlled) return false;
            if (startOfRound.currentLevel == null) return false;
            if (startOfRound.currentLevel.sceneName == "CompanyBuilding") return false;
            if (!startOfRound.shipHasLanded) return false;
            if (localPlayer.isInHangarShipRoom) return false;

            return true;
        }

        private void CreateOverlay()
        {
            // Main overlay canvas at sort order 100. The death canvas sorts at 200 and the error
            // canvas at 10000, so each later effect covers the earlier ones.
            GameObject canvasObj = new GameObject("KookooCanvas");
            Canvas canvasComp = canvasObj.AddComponent<Canvas>();
            canvasComp.renderMode = RenderMode.ScreenSpaceOverlay;
            canvasComp.sortingOrder = 100;

            deathCanvas = new GameObject("KookooDeathCanvas");
            Canvas deathComp = deathCanvas.AddComponent<Canvas>();
            deathComp.renderMode = RenderMode.ScreenSpaceOverlay;
            deathComp.sortingOrder = 200;
            deathCanvas.SetActive(false);

            // An 800x800 root centered on screen, hidden until Appear. Its anchoredPosition is the
            // offset from the center that Appear, UpdateCounting and Shake move.
            rootObject = new GameObject("KookooRoot");
            rootObject.transform.SetParent(canvasObj.transform, false);
            RectTransform rootRt = rootObject.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 0.5f);
            rootRt.anchorMax = new Vector2(0.5f, 0.5f);
            rootRt.sizeDelta = new Vector2(800f, 800f);
            rootRt.anchoredPosition = Vector2.zero;

            // Particles are added as the first child, so the body added next draws on top of them.
            // The digits, added last, draw above both.
            GameObject particlesObj = new GameObject("KookooParticles");
            particlesObj.transform.SetParent(rootObject.transform, false);
            particlesImage = particlesObj.AddComponent<Image>();
            if (particlesSprite != null)
                particlesImage.sprite = particlesSprite;
            RectTransform pRt = particlesObj.GetComponent<RectTransform>();
            pRt.anchorMin = Vector2.zero;
            pRt.anchorMax = Vector2.one;
            pRt.sizeDelta = Vector2.zero;
            particlesObj.SetActive(false);

            GameObject bodyObj = new GameObject("KookooBody");
            bodyObj.transform.SetParent(rootObject.transform, false);
            bodyImage = bodyObj.AddComponent<Image>();
            RectTransform bodyRt = bodyObj.GetComponent<RectTransform>();
            bodyRt.anchorMin = Vector2.zero;
            bodyRt.anchorMax = Vector2.one;
            bodyRt.sizeDelta = Vector2.zero;

            for (int i = 0; i < 2; i++)
            {
                GameObject digitObj = new GameObject($"KookooDigit_{i}");
                digitObj.transform.SetParent(rootObject.transform, false);
                digitImages[i] = digitObj.AddComponent<Image>();
                RectTransform digitRt = digitObj.GetComponent<RectTransform>();
                digitRt.anchorMin = new Vector2(0.5f, 0.5f);
                digitRt.anchorMax = new Vector2(0.5f, 0.5f);
                digitRt.sizeDelta = new Vector2(800f, 800f);
                // Initial offsets of -17.5 and 17.5. UpdateDigits overwrites them on every call.
                digitRt.anchoredPosition = new Vector2((i - 0.5f) * 35f, 0f);
                digitObj.SetActive(false);
            }
            rootObject.SetActive(false);

            // Создаём атаку на сканер
            scanAttackRoot = new GameObject("KookooScanAttackRoot");
            // A separate sibling root on the same canvas, so a scan attack can show while the main
            // entity is hidden or counting. raycastTarget is turned off on its images so they
            // don't catch UI clicks.
            scanAttackRoot.transform.SetParent(canvasObj.transform, false);
            RectTransform atkRt = scanAttackRoot.AddComponent<RectTransform>();
            atkRt.anchorMin = new Vector2(0.5f, 0.5f);
            atkRt.anchorMax = new Vector2(0.5f, 0.5f);
            atkRt.sizeDelta = new Vector2(800f, 800f);
            atkRt.anchoredPosition = Vector2.zero;

            GameObject atkParticlesObj = new GameObject("KookooScanParticles");
            atkParticlesObj.transform.SetParent(scanAttackRoot.transform, false);
            scanAttackParticlesImage = atkParticlesObj.AddComponent<Image>();
            scanAttackParticlesImage.sprite = particlesSprite;
            scanAttackParticlesImage.raycastTarget = false;
            RectTransform atkPRt = atkParticlesObj.GetComponent<RectTransform>();
            atkPRt.anchorMin = Vector2.zero;
            atkPRt.anchorMax = Vector2.one;
            atkPRt.sizeDelta = Vector2.zero;

            GameObject atkBodyObj = new GameObject("KookooScanBody");
            atkBodyObj.transform.SetParent(scanAttackRoot.transform, false);
            scanAttackBodyImage = atkBodyObj.AddComponent<Image>();
            scanAttackBodyImage.sprite = closingSprites[3];
            scanAttackBodyImage.raycastTarget = false;
            RectTransform atkBRt = atkBodyObj.GetComponent<RectTransform>();
            atkBRt.anchorMin = Vector2.zero;
            atkBRt.anchorMax = Vector2.one;
            atkBRt.sizeDelta = Vector2.zero;

            scanAttackRoot.SetActive(false);
        }
    }

    /// <summary>
    /// A Harmony prefix on the HUD scan handler. Returning false skips the original scan, and
    /// returning true lets it run.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
    public class KookooScanPatch
    {
        /// <summary>
        /// Flow: an already blocked scan plays the error sound and is skipped. Otherwise the attack
        /// roll runs, and the scan is also skipped if that roll just set the block. With no
        /// KookooBehaviour in the scene, scanning is left alone.
        /// </summary>
        static bool Prefix()
        {
            KookooBehaviour kookoo = UnityEngine.Object.FindObjectOfType<KookooBehaviour>();
            if (kookoo == null) return true;
            if (kookoo.IsScanBlocked())
            {
                kookoo.PlayScanError();
                return false;
            }
            kookoo.TryTriggerScanAttack();
            return !kookoo.IsScanBlocked();
        }
    }
}
