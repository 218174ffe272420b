/*
 * Shows an image on a screen overlay canvas at random moments while the local player is out on a
 * moon, and kills the player if they walk while its eyes are open. Each frame, Update compares the
 * ship state with the previous frame to find each landing and takeoff. It rolls once per landing
 * whether the figure may appear that round, then steps a three-state machine (hidden, eyes closed,
 * eyes open) driven by a single timer. Every hide, whether the player died, was spared or left,
 * starts a cooldown; after it a fresh random delay is drawn. Start has to run first: it loads both
 * sprites and builds the hidden overlay that Appear and Hide toggle, and the timings and chance
 * come from Plugin's config entries.
 */
using GameNetcodeStuff;
using LethalGrace;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DozerEntity
{
    public class DozerBehaviour : MonoBehaviour
    {
        private enum DozerState { Hidden, EyesClosed, EyesOpen }
        /// <summary>
        /// Only Appear, OpenEyes and Hide change this, and each of them also zeroes timer, so timer
        /// counts seconds since the current state began or since the last reset.
        /// </summary>
        private DozerState currentState = DozerState.Hidden;
        private float timer = 0f;
        /// <summary>
        /// Seconds to stay hidden before Appear, drawn between the min and max spawn settings after
        /// each landing and each cooldown.
        /// </summary>
        private float nextAppearTime = 0f;
        /// <summary>
        /// The previous frame's moon state, so a landing or a takeoff is seen once, as an edge.
        /// </summary>
        private bool wasOnMoon = false;
        /// <summary>
        /// Set by one roll per landing; while false, the Hidden state is never left.
        /// </summary>
        private bool dozerAllowedThisRound = false;
        private bool isOnCooldown = false;
        private float cooldownTimer = 0f;
        private GameObject rootObject;
        private Image bodyImage;
        private Sprite eyesClosedSprite;
        private Sprite eyesOpenSprite;
        private string modFolder;

        private void Start()
        {
            // The sprites are looked up in a Dozer folder next to the plugin's own assembly file.
            modFolder = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Dozer");
            Debug.Log("Dozer Entity: папка ресурсов — " + modFolder);

            // A missing folder is only logged; LoadSprite then returns null for each file, and the
            // figure still appears, just with no sprite set by Appear or OpenEyes.
            if (!Directory.Exists(modFolder))
            {
                Debug.LogError("Dozer Entity: папка Dozer не найдена — " + modFolder);
            }

            eyesClosedSprite = LoadSprite("eyes_closed.png");
            eyesOpenSprite = LoadSprite("eyes_open.png");
            CreateOverlay();
            // The first landing draws this again, so it only matters before any landing is seen.
            nextAppearTime = Random.Range(Plugin.DozerMinSpawnTime.Value, Plugin.DozerMaxSpawnTime.Value);
        }

        private Sprite LoadSprite(string filename)
        {
            string path = Path.Combine(modFolder, filename);
            if (!File.Exists(path))
            {
                Debug.LogError($"Dozer Entity: файл не найден — {path}");
                return null;
            }

            byte[] fileData = File.ReadAllBytes(path);
            // The 2×2 size is a placeholder: LoadImage replaces it with the image's own size, so
            // the sprite's rect covers the whole picture, pivoted at its centre.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(fileData);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private void Update()
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            StartOfRound startOfRound = StartOfRound.Instance;

            // On a moon means a level is set, it is not the Company building and the ship has
            // landed.
            bool isOnMoon = startOfRound != null
                && startOfRound.currentLevel != null
                && startOfRound.currentLevel.sceneName != "CompanyBuilding"
                && startOfRound.shipHasLanded;

            if (isOnMoon && !wasOnMoon)
            {
                // A cooldown left over from the last round is dropped, so the new round starts
                // with a fresh delay.
                isOnCooldown = false;
                cooldownTimer = 0f;
                // With a chance of 30, the roll is 0..99, so 0-29 (30 of the 100 values) allow the
                // figure; a setting below 0 or above 100 is clamped, so 0 never allows it and 100
                // always does.
                int roll = Random.Range(0, 100);
                dozerAllowedThisRound = roll < Mathf.Clamp(Plugin.DozerSpawnChance.Value, 0, 100);
                Debug.Log($"Dozer DEBUG: новый раунд! Шанс = {Plugin.DozerSpawnChance.Value}%, " +
                          $"выпало {roll}, Dozer разрешён = {dozerAllowedThisRound}");
                timer = 0f;
                nextAppearTime = Random.Range(Plugin.DozerMinSpawnTime.Value, Plugin.DozerMaxSpawnTime.Value);
            }

            // Takeoff edge: a figure still on screen is hidden just below, because IsPlayerInGame
            // is false once the ship has left.
            if (!isOnMoon && wasOnMoon)
            {
                Debug.Log("Dozer DEBUG: раунд завершён");
                dozerAllowedThisRound = false;
                timer = 0f;
            }

            wasOnMoon = isOnMoon;

            // When the player is dead, in the ship room or off a moon, a showing figure is hidden
            // and a cooldown starts; if it was already hidden, only timer is zeroed, so the hidden
            // delay starts over each time the player steps back out.
            if (localPlayer == null || !IsPlayerInGame())
            {
                if (currentState != DozerState.Hidden) Hide();
                timer = 0f;
                return;
            }

            // The cooldown only runs while the player is in the game, since the check above
            // returns first; meanwhile the state timer is frozen.
            if (isOnCooldown)
            {
                cooldownTimer += Time.deltaTime;
                // A 10 s cooldown at 30 frames per second takes about 300 frames; then a new
                // hidden delay is drawn.
                if (cooldownTimer >= Plugin.DozerCooldownTime.Value)
                {
                    isOnCooldown = false;
                    cooldownTimer = 0f;
                    timer = 0f;
                    nextAppearTime = Random.Range(Plugin.DozerMinSpawnTime.Value, Plugin.DozerMaxSpawnTime.Value);
                }
                return;
            }

            timer += Time.deltaTime;

            switch (currentState)
            {
                case DozerState.Hidden:
                    // In a round that lost the roll, the figure never shows, however long the
                    // timer runs.
                    if (dozerAllowedThisRound && timer >= nextAppearTime)
                        Appear();
                    break;

                case DozerState.EyesClosed:
                    // While the eyes are closed, moving is harmless.
                    if (timer >= Plugin.DozerEyeOpenDelay.Value)
                        OpenEyes();
                    break;

                case DozerState.EyesOpen:
                    // isWalking is checked on each frame while the eyes are open, and a single
                    // frame of walking is enough.
                    if (localPlayer.isWalking)
                    {
                        Debug.Log("Dozer DEBUG: игрок двигался — смерть");
                        // Hide then starts the cooldown; from the next frame the player is dead,
                        // so IsPlayerInGame fails as well.
                        localPlayer.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 1);
                        Hide();
                    }
                    else if (timer >= Plugin.DozerOpenEyesDuration.Value)
                    {
                        Debug.Log("Dozer DEBUG: игрок не двигался — пощажён");
                        Hide();
                    }
                    break;
            }
        }

        private void Appear()
        {
            currentState = DozerState.EyesClosed;
            timer = 0f;

            // The offset is from the screen centre, so the centre of the 500×500 figure lands up
            // to 500 px left or right and 250 px up or down.
            float x = Random.Range(-500f, 500f);
            float y = Random.Range(-250f, 250f);
            rootObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
            // If the sprite failed to load, the Image keeps whatever sprite it had before.
            if (eyesClosedSprite != null)
                bodyImage.sprite = eyesClosedSprite;
            rootObject.SetActive(true);
            Debug.Log("Dozer DEBUG: Dozer появился");
        }

        private void OpenEyes()
        {
            currentState = DozerState.EyesOpen;
            timer = 0f;
            if (eyesOpenSprite != null)
                bodyImage.sprite = eyesOpenSprite;
            Debug.Log("Dozer DEBUG: Dozer открыл глаза");
        }

        /// <summary>
        /// Every hide starts a cooldown, whether the player was killed, spared or left the moon.
        /// </summary>
        private void Hide()
        {
            currentState = DozerState.Hidden;
            timer = 0f;
            rootObject.SetActive(false);
            isOnCooldown = true;
            cooldownTimer = 0f;
        }

        /// <summary>
        /// Stricter than the moon test in Update: the local player must also be alive, controlled
        /// and outside the ship room.
        /// </summary>
        private bool IsPlayerInGame()
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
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
            GameObject canvasObj = new GameObject("DozerCanvas");
            Canvas canvasComp = canvasObj.AddComponent<Canvas>();
            canvasComp.renderMode = RenderMode.ScreenSpaceOverlay;
            canvasComp.sortingOrder = 100;

            rootObject = new GameObject("DozerRoot");
            rootObject.transform.SetParent(canvasObj.transform, false);
            RectTransform rootRt = rootObject.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 0.5f);
            rootRt.anchorMax = new Vector2(0.5f, 0.5f);
            // A fixed 500×500 box anchored at the screen centre; Appear moves it through
            // anchoredPosition.
            rootRt.sizeDelta = new Vector2(500f, 500f);
            rootRt.anchoredPosition = Vector2.zero;

            GameObject bodyObj = new GameObject("DozerBody");
            bodyObj.transform.SetParent(rootObject.transform, false);
            bodyImage = bodyObj.AddComponent<Image>();
            RectTransform bodyRt = bodyObj.GetComponent<RectTransform>();
            // Anchors from 0 to 1 with a zero sizeDelta stretch the body to fill the root exactly.
            bodyRt.anchorMin = Vector2.zero;
            bodyRt.anchorMax = Vector2.one;
            bodyRt.sizeDelta = Vector2.zero;

            // Built hidden; only Appear shows it.
            rootObject.SetActive(false);
        }
    }
}
