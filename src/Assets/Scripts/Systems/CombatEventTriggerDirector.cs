/*
 * Picks which combat event sequence to play next for a boss, from the boss data's ordered trigger
 * list. NotifyPhaseStarted and NotifyPhaseEnded record pending 1-based phase numbers. The
 * TryConsume methods then take the first enabled trigger whose condition holds and that the
 * archive has not marked viewed, mark it viewed and return its sequence. A pending number stays
 * set until no unviewed trigger remains for it, so several sequences for one phase come out over
 * successive calls. Initialize supplies the data, and ResetRun drops pending signals.
 */
using Game.Data;

namespace Game.Systems
{
    public sealed class CombatEventTriggerDirector
    {
        private BossData bossData;
        /// <summary>
        /// -1 means no pending start; otherwise this holds phaseIndex + 1, so index 0 is stored as
        /// 1.
        /// </summary>
        private int pendingPhaseStartNumber = -1;
        private int pendingPhaseEndNumber = -1;

        public void Initialize(BossData data)
        {
            bossData = data;
        }

        public void ResetRun()
        {
            pendingPhaseStartNumber = -1;
            pendingPhaseEndNumber = -1;
        }

        public void NotifyPhaseStarted(int phaseIndex)
        {
            pendingPhaseStartNumber = phaseIndex + 1;
        }

        public void NotifyPhaseEnded(int phaseIndex)
        {
            pendingPhaseEndNumber = phaseIndex + 1;
        }

        /// <summary>
        /// 現在のHPとフェーズで満たされ、まだ再生していない戦闘中シーケンスを一件返し、同じ設定の再再生を防ぐ。
        /// </summary>
        public bool TryConsumeTrigger(float bossHpNormalized, out EventSequenceData sequence)
        {
            // Checks triggers of every condition type in list order, so the first match wins even
            // if a later trigger also qualifies. HP triggers fire when normalized HP is at or
            // below their threshold; for example, 0.48 meets 0.5. Pending signals are cleared only
            // when nothing is returned, so a phase signal can stay pending across calls that
            // return HP triggers.
            sequence = null;
            if (bossData == null)
            {
                return false;
            }

            int count = bossData.CombatEventTriggerCount;
            for (int i = 0; i < count; i++)
            {
                var trigger = bossData.GetCombatEventTrigger(i);
                if (!trigger.enabled || trigger.sequence == null)
                {
                    continue;
                }

                if (!IsTriggerConditionMet(trigger, bossHpNormalized))
                {
                    continue;
                }

                // Viewed state persists, so a sequence seen in an earlier session is skipped as
                // well.
                if (CombatEventArchiveSystem.IsViewed(trigger.triggerId, trigger.sequence))
                {
                    continue;
                }

                CombatEventArchiveSystem.MarkViewed(trigger.triggerId, trigger.sequence);
                sequence = trigger.sequence;
                return true;
            }

            ClearSatisfiedPendingPhaseSignals();
            return false;
        }

        /// <summary>
        /// フェーズ開始時、開始条件の会話だけを取る。
        /// </summary>
        public bool TryConsumePhaseStartTrigger(int phaseIndex, out EventSequenceData sequence)
        {
            // Answers only for the phase whose start is pending. A non-matching index returns
            // false without clearing anything, and HP and end triggers are ignored here.
            sequence = null;
            if (bossData == null)
            {
                return false;
            }

            int phaseNumber = phaseIndex + 1;
            if (pendingPhaseStartNumber != phaseNumber)
            {
                return false;
            }

            int count = bossData.CombatEventTriggerCount;
            for (int i = 0; i < count; i++)
            {
                var trigger = bossData.GetCombatEventTrigger(i);
                if (!trigger.enabled
                    || trigger.sequence == null
                    || trigger.conditionType != BossData.CombatEventConditionType.PhaseStart
                    || trigger.phaseNumber != phaseNumber
                    || CombatEventArchiveSystem.IsViewed(trigger.triggerId, trigger.sequence))
                {
                    continue;
                }

                CombatEventArchiveSystem.MarkViewed(trigger.triggerId, trigger.sequence);
                sequence = trigger.sequence;
                return true;
            }

            ClearSatisfiedPendingPhaseSignals();
            return false;
        }

        /// <summary>
        /// フェーズ終了時、戦闘が次フェーズへ進む直前に終了会話だけを取る。
        /// </summary>
        public bool TryConsumePhaseEndTrigger(int phaseIndex, out EventSequenceData sequence)
        {
            // Works like the start lookup, but against PhaseEnd triggers and the pending end
            // number.
            sequence = null;
            if (bossData == null)
            {
                return false;
            }

            int phaseNumber = phaseIndex + 1;
            if (pendingPhaseEndNumber != phaseNumber)
            {
                return false;
            }

            int count = bossData.CombatEventTriggerCount;
            for (int i = 0; i < count; i++)
            {
                var trigger = bossData.GetCombatEventTrigger(i);
                if (!trigger.enabled
                    || trigger.sequence == null
                    || trigger.conditionType != BossData.CombatEventConditionType.PhaseEnd
                    || trigger.phaseNumber != phaseNumber
                    || CombatEventArchiveSystem.IsViewed(trigger.triggerId, trigger.sequence))
                {
                    continue;
                }

                CombatEventArchiveSystem.MarkViewed(trigger.triggerId, trigger.sequence);
                sequence = trigger.sequence;
                return true;
            }

            ClearSatisfiedPendingPhaseSignals();
            return false;
        }

        /// <summary>
        /// Phase conditions compare against the pending numbers, and -1 never matches. Any other
        /// condition type is treated as an HP threshold.
        /// </summary>
        private bool IsTriggerConditionMet(BossData.CombatEventTrigger trigger, float bossHpNormalized)
        {
            switch (trigger.conditionType)
            {
                case BossData.CombatEventConditionType.PhaseStart:
                    return pendingPhaseStartNumber > 0 && trigger.phaseNumber == pendingPhaseStartNumber;
                case BossData.CombatEventConditionType.PhaseEnd:
                    return pendingPhaseEndNumber > 0 && trigger.phaseNumber == pendingPhaseEndNumber;
                case BossData.CombatEventConditionType.BossHpThreshold:
                default:
                    return bossHpNormalized <= trigger.bossHpThresholdNormalized;
            }
        }

        /// <summary>
        /// Clears a pending number only when every trigger for that phase and type is viewed,
        /// disabled or lacks a sequence.
        /// </summary>
        private void ClearSatisfiedPendingPhaseSignals()
        {
            if (pendingPhaseStartNumber > 0
                && !HasRemainingTrigger(BossData.CombatEventConditionType.PhaseStart, pendingPhaseStartNumber))
            {
                pendingPhaseStartNumber = -1;
            }

            if (pendingPhaseEndNumber > 0
                && !HasRemainingTrigger(BossData.CombatEventConditionType.PhaseEnd, pendingPhaseEndNumber))
            {
                pendingPhaseEndNumber = -1;
            }
        }

        private bool HasRemainingTrigger(BossData.CombatEventConditionType conditionType, int phaseNumber)
        {
            if (bossData == null)
            {
                return false;
            }

            int count = bossData.CombatEventTriggerCount;
            for (int i = 0; i < count; i++)
            {
                var trigger = bossData.GetCombatEventTrigger(i);
                if (trigger.enabled
                    && trigger.sequence != null
                    && trigger.conditionType == conditionType
                    && trigger.phaseNumber == phaseNumber
                    && !CombatEventArchiveSystem.IsViewed(trigger.triggerId, trigger.sequence))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
