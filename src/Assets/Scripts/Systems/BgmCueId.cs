/*
 * Music cue ids in which several names share a value: 3, 4, 5 and 7 each have aliases, so those
 * names pick the same cue and compare equal. Values run from 0 to 17 without gaps.
 */
namespace Game.Systems
{
    public enum BgmCueId
    {
        None = 0,
        A1TitleAndLoopEvent = 1,
        A2MobPhase = 2,
        B1BossHighHpAndMobPhase = 3,
        B1BossHighHp = 3,
        BattleNormal = 3,
        B2BossMidHp = 4,
        B2BossLowHp = 4,
        E1DefeatResultAndEvent = 5,
        EDefeatEvent = 5,
        RunFailure = 5,
        ResultDefeat = 5,
        B3BossLowHp = 6,
        E2ClearResultAndEvent = 7,
        RunClear = 7,
        ResultStageClear = 7,
        E3EndingEvent = 8,
        B4BattlePhase = 9,
        B5BattlePhase = 10,
        B6BattlePhase = 11,
        B7BattlePhase = 12,
        B8BattlePhase = 13,
        B9BattlePhase = 14,
        B10BattlePhase = 15,
        B11BattlePhase = 16,
        B12BattlePhase = 17
    }
}
