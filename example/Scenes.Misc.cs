// The Result and DanmakuPreview build scenes, and the parts of other scenes this area owns: the title parallax
// (Title), the gameplay screenshot capture and the window aspect of the camera (Game).
using System;
using System.Reflection;
using Game.Controllers;
using Game.Data;
using Game.Systems;
using Game.UI;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        private static void RegisterMisc()
        {
            EngineLoop.RegisterScene("Result", Result);
            EngineLoop.RegisterScene("DanmakuPreview", DanmakuPreview);
        }

        private static void Result()
        {
            RunFlowController flow = Flow();
            MainCamera();
            ResultPresenter presenter = ResultCanvas();
            ResultFlowEntry entry = Root("ResultFlowEntry").AddComponent<ResultFlowEntry>();
            Set(entry, "runFlowController", flow);
            Set(entry, "resultPresenter", presenter);
        }

        private static void DanmakuPreview()
        {
            MainCamera();
            EnemyPool enemyPool = Root("EnemyPool").AddComponent<EnemyPool>();
            Set(enemyPool, "enemyPrefab", Template("Enemy").AddComponent<EnemyController>());
            ProjectilePool projectilePool = Root("EnemyProjectilePool").AddComponent<ProjectilePool>();
            Set(projectilePool, "projectilePrefab", Template("EnemyBullet").AddComponent<PooledProjectile>());
            GameObject player = Root("PlayerDummy");
            player.transform.position = new Vector3(0f, -3.5f, 0f);

            DanmakuPreviewRunner runner = Root("DanmakuPreviewRunner").AddComponent<DanmakuPreviewRunner>();
            Set(runner, "stageTimelineData", ScriptableObject.CreateInstance<StageTimelineData>());
            Set(runner, "bossData", Resources.Load<BossData>("Bosses/BossData"));
            Set(runner, "enemyPool", enemyPool);
            Set(runner, "enemyProjectilePool", projectilePool);
            Set(runner, "playerDummy", player.transform);
            Set(runner, "previewPhaseNumber", 3);
            Set(runner, "runInPlayModePreview", true);
            Set(runner, "autoStart", true);
        }

        // The title's layered art under the main camera: revealed over time, bobbing, shifted by the pointer.
        internal static void AddTitleParallax(Camera camera)
        {
            GameObject parallax = new GameObject("TitleParallax");
            parallax.transform.SetParent(camera.transform, false);
            parallax.transform.localPosition = new Vector3(0f, 0f, 10f);
            TitleParallaxController controller = parallax.AddComponent<TitleParallaxController>();
            SetEnum(controller, "titleBgmRequestTiming", "ActorRevealStart");
            string[] names = { "Background", "Boss", "Enemy", "Player", "Danmaku" };
            for (int i = 0; i < names.Length; i++)
            {
                GameObject layer = new GameObject(names[i], typeof(SpriteRenderer));
                layer.transform.SetParent(parallax.transform, false);
                layer.GetComponent<SpriteRenderer>().sprite = BlankSprite();
                TitleParallaxLayer parallaxLayer = layer.AddComponent<TitleParallaxLayer>();
                Set(parallaxLayer, "parallaxRange", new Vector2(0.08f, 0.04f) * (i + 1));
                Set(parallaxLayer, "sortingOrder", i);
            }
        }

        // The Game scene's screenshot key (F12): one capture object kept across scenes.
        internal static void AddScreenshotCapture()
        {
            Root("GameplayScreenshotCapture").AddComponent<GameplayScreenshotCapture>();
        }

        // The Game scene's camera keeps 16:9 with a letterbox and the minimum window size.
        internal static void AddWindowAspect(Camera camera)
        {
            Set(camera.gameObject.AddComponent<GameWindowAspectController>(), "targetCamera", camera);
        }

        // Sets a field of a private enum type by the value's name, as the inspector's dropdown would.
        private static void SetEnum(object target, string field, string value)
        {
            FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            info.SetValue(target, Enum.Parse(info.FieldType, value));
        }
    }
}
