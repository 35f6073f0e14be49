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

        private void Awake()
        {
        }

        private void Update()
        {
        }
    }
}
