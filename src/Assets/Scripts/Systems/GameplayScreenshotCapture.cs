/*
 * Saves a PNG screenshot when a key is pressed, and can hide every enabled canvas for that
 * capture. Awake keeps the first instance alive across scenes and destroys the game objects of any
 * later copies. On each Update, canvases hidden on the previous frame are turned back on before
 * the key is checked again.
 */
using System;
using System.IO;
using UnityEngine;

namespace Game.Systems
{
    public sealed class GameplayScreenshotCapture : MonoBehaviour
    {
        private const string DefaultOutputFolderName = "Screenshots/Gameplay";
        private const string DefaultFilePrefix = "MiniLoopShootingForge";
        private static GameplayScreenshotCapture instance;

        [SerializeField]
        private KeyCode captureKey = KeyCode.F12;

        [SerializeField, Min(1)]
        private int superSize = 1;

        [SerializeField]
        private string outputFolderName = DefaultOutputFolderName;

        [SerializeField]
        private string filePrefix = DefaultFilePrefix;

        [SerializeField]
        private bool allowHiddenUiCapture = true;

        [SerializeField]
        private KeyCode hideUiModifierKey = KeyCode.LeftShift;

        [SerializeField]
        private bool logCapturePath = true;

        /// <summary>
        /// Canvases hidden for the last capture, waiting to be turned back on in the next Update.
        /// </summary>
        private Canvas[] hiddenCanvases = new Canvas[0];

        private void Awake()
        {
            // A second copy destroys its whole game object, not only this component.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            // The capture is written at the end of the frame: UI hidden for it comes back on the next one.
            foreach (Canvas canvas in hiddenCanvases)
            {
                if (canvas != null)
                {
                    canvas.enabled = true;
                }
            }

            hiddenCanvases = new Canvas[0];
            if (!Input.GetKeyDown(captureKey))
            {
                return;
            }

            if (allowHiddenUiCapture && Input.GetKey(hideUiModifierKey))
            {
                // Only canvases that are enabled right now are recorded, so the restore step never
                // turns on a canvas that was already off.
                hiddenCanvases = Array.FindAll(FindObjectsByType<Canvas>(FindObjectsSortMode.None), canvas => canvas.enabled);
                foreach (Canvas canvas in hiddenCanvases)
                {
                    canvas.enabled = false;
                }
            }

            string folder = Path.Combine(Application.persistentDataPath, outputFolderName);
            Directory.CreateDirectory(folder);
            // The timestamp includes milliseconds, so captures taken within the same second still
            // get different file names.
            string path = Path.Combine(folder, $"{filePrefix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            // superSize multiplies the output resolution; a value of 1 captures at screen size.
            ScreenCapture.CaptureScreenshot(path, superSize);
            if (logCapturePath)
            {
                Debug.Log($"GameplayScreenshotCapture: saved {path}");
            }
        }
    }
}
