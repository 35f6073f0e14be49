// The MetaHub scene: the run flow, the hub's flow entry (the upgrade database asset, the boss whose phases the
// practice selector lists) and the runtime UI that builds the shop's uGUI canvas at Start.
using Game.Controllers;
using Game.Data;
using Game.UI;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        private static void RegisterMetaHub() => EngineLoop.RegisterScene("MetaHub", MetaHub);

        private static void MetaHub()
        {
            RunFlowController flow = Flow();
            MainCamera();
            MetaHubFlowEntry entry = Root("MetaHubFlowEntry").AddComponent<MetaHubFlowEntry>();
            Set(entry, "runFlowController", flow);
            Set(entry, "upgradeDatabase", Resources.Load<UpgradeDatabase>("Upgrades/UpgradeDatabase"));
            Set(entry, "bossData", Resources.Load<BossData>("Bosses/BossData"));
            Set(Root("MetaHubRuntimeUI").AddComponent<MetaHubRuntimeUI>(), "flowEntry", entry);
        }
    }
}
