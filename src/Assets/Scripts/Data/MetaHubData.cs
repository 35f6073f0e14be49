/*
 * Two enums with explicit numbers: flow scene ids from Boot to Result, and upgrade effect types.
 * Explicit values keep stored integers stable if members are reordered; None is 0 in both.
 */
namespace Game.Data
{
    public enum FlowSceneId
    {
        None = 0,
        Boot = 1,
        Title = 2,
        Event = 3,
        MetaHub = 4,
        Game = 5,
        Result = 6
    }
    public enum UpgradeEffectType
    {
        None = 0,
        BombInitialCountAdd = 1,
        PlayerShotDamageAddStack = 2,
        InstantReviveStockAdd = 3,
        IaiUnlock = 4,
        KihakuUnlock = 5,
        IaiChargeTimeReduction = 6,
        IaiClearRadiusAdd = 7,
        BossStartAtBgmHighThreshold = 8,
        BossStartAtBgmLowThreshold = 9,
        PlayerBitCountAdd = 10
    }
}
