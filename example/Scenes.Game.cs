// The Game scene, as its scene file would hold it: the GameController with its config assets and references, the
// player, the projectile and enemy pools with their templates (inactive objects standing in for the prefabs), the HUD
// and result canvases with their TMP texts, the run flow and the main camera; the play-area background the sync measures
// (with its fog and the boss's picture-in-picture), the scrolled battle background.
using Game;
using Game.Controllers;
using Game.Data;
using Game.Systems;
using Game.UI;
using TMPro;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        private static void RegisterGame() => EngineLoop.RegisterScene("Game", GameScene);

        private static void GameScene()
        {
            // The flow and camera are made first, since later objects are handed references to
            // them.
            RunFlowController flow = Flow();
            Camera camera = MainCamera();
            AddWindowAspect(camera);
            AddScreenshotCapture();
            // One fresh StageTimelineData with its default values is shared by the GameController,
            // the background sync and the scroller, so all three read the same timeline.
            StageTimelineData stage = ScriptableObject.CreateInstance<StageTimelineData>();

            GameObject player = Root("Player", typeof(SpriteRenderer));
            player.GetComponent<SpriteRenderer>().sprite = BlankSprite(16, 16);
            PlayerController playerController = player.AddComponent<PlayerController>();

            GameObject hudCanvas = Root("HUDCanvas", typeof(RectTransform), typeof(Canvas));
            // The HUD texts live under HUDRoot, the child handed to the controller as root, rather
            // than on the canvas itself.
            GameObject hudRoot = Child(hudCanvas, "HUDRoot");
            HUDController hud = hudCanvas.AddComponent<HUDController>();
            Set(hud, "root", hudRoot);
            // Each name is used both for the child object and for the controller field that
            // receives its text.
            foreach (string field in new[] { "fpText", "gMulText", "chainText", "bombText", "bossHpText", "phaseDebugText" })
            {
                Set(hud, field, Text(hudRoot, field));
            }

            // Built by the same helper the Result scene uses, so both scenes get identical result
            // panels.
            ResultPresenter result = ResultCanvas();

            GameController game = Root("GameController").AddComponent<GameController>();
            // BalanceConfig is a fresh instance with default values, not a loaded asset.
            Set(game, "balanceConfig", ScriptableObject.CreateInstance<BalanceConfig>());
            Set(game, "stageTimelineData", stage);
            Set(game, "bossData", Resources.Load<BossData>("Bosses/BossData"));
            Set(game, "upgradeDatabase", Resources.Load<UpgradeDatabase>("Upgrades/UpgradeDatabase"));
            Set(game, "playerController", playerController);
            // Pool("PlayerProjectilePool") makes that root plus a template named
            // PlayerProjectilePoolTemplate carrying a PooledProjectile.
            Set(game, "playerProjectilePool", Pool("PlayerProjectilePool"));
            Set(game, "enemyProjectilePool", Pool("EnemyProjectilePool"));
            EnemyPool enemyPool = Root("EnemyPool").AddComponent<EnemyPool>();
            // The enemy pool is built here rather than through Pool, since its template carries an
            // EnemyController under the enemyPrefab field.
            Set(enemyPool, "enemyPrefab", Template("EnemyTemplate").AddComponent<EnemyController>());
            Set(game, "enemyPool", enemyPool);
            Set(game, "hudController", hud);
            Set(game, "resultPresenter", result);
            Set(game, "runFlowController", flow);

            GameObject background = Root("PlayAreaBackground", typeof(SpriteRenderer));
            background.GetComponent<SpriteRenderer>().sprite = BlankSprite(64, 94, 10f);
            PlayAreaBackgroundSync sync = background.AddComponent<PlayAreaBackgroundSync>();
            Set(sync, "stageTimelineData", stage);
            Set(sync, "targetCamera", camera);
            // The boss picture sits on its own root object; only its renderer is handed to the
            // sync.
            GameObject pip = Root("PipBoss", typeof(SpriteRenderer));
            pip.GetComponent<SpriteRenderer>().sprite = BlankSprite(16, 16);
            Set(sync, "pipBossRenderer", pip.GetComponent<SpriteRenderer>());
            // Parented with worldPositionStays false, so the atmosphere keeps a zero local offset
            // and follows the background.
            new GameObject("PlayAreaAtmosphere", typeof(PlayAreaAtmosphereController)).transform.SetParent(background.transform, false);

            // The battle background gets the same timeline and camera as the sync but is a
            // separate object with its own sprite.
            GameObject battleBackground = Root("BattleBackground", typeof(SpriteRenderer));
            battleBackground.GetComponent<SpriteRenderer>().sprite = BlankSprite(64, 128, 10f);
            PlayAreaBackgroundScroller scroller = battleBackground.AddComponent<PlayAreaBackgroundScroller>();
            Set(scroller, "stageTimelineData", stage);
            Set(scroller, "targetCamera", camera);
        }

        private static ProjectilePool Pool(string name)
        {
            ProjectilePool pool = Root(name).AddComponent<ProjectilePool>();
            Set(pool, "projectilePrefab", Template(name + "Template").AddComponent<PooledProjectile>());
            return pool;
        }

        // The result panel with its TMP texts, which the Game and Result scenes hold.
        private static ResultPresenter ResultCanvas()
        {
            GameObject resultCanvas = Root("ResultCanvas", typeof(RectTransform), typeof(Canvas));
            GameObject resultRoot = Child(resultCanvas, "ResultRoot");
            ResultPresenter result = resultCanvas.AddComponent<ResultPresenter>();
            Set(result, "root", resultRoot);
            foreach (string field in new[] { "headerText", "grazeText", "killText", "phaseText", "iaiClearText", "stageText", "carryText", "confirmedText", "walletText" })
            {
                Set(result, field, Text(resultRoot, field));
            }

            return result;
        }

        /// <summary>
        /// A RectTransform is requested so the child is a UI element; false keeps its local values
        /// rather than its world position.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static TextMeshProUGUI Text(GameObject parent, string name) => Child(parent, name).AddComponent<TextMeshProUGUI>();
    }
}
