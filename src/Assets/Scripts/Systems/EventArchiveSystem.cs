/*
 * Keeps track of which event sequences the player has seen, for an archive, and saves this in
 * PlayerPrefs. Viewed ids are stored as one string joined by '|', alongside an unlock-all flag.
 * Both are loaded lazily the first time they are used, and every change writes both back at once.
 */
using System;
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    public static class EventArchiveSystem
    {
        private const string ViewedIdsSaveKey = "game.event_archive.viewed_ids";
        private const string UnlockAllSaveKey = "game.event_archive.unlock_all";
        private const char Separator = '|';

        private static bool loaded;
        /// <summary>
        /// Viewed ids joined by Separator, for example "a|b|c".
        /// </summary>
        private static string viewedPacked = string.Empty;
        private static bool unlockAll;

        public static bool IsUnlockAll
        {
            get
            {
                EnsureLoaded();
                return unlockAll;
            }
        }

        public static void MarkViewed(EventSequenceData sequence)
        {
            if (sequence == null)
            {
                return;
            }

            MarkViewedById(sequence.SequenceId);
        }

        public static void MarkViewedById(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId))
            {
                return;
            }

            EnsureLoaded();
            // A duplicate id is ignored, so the packed string never lists the same id twice and
            // nothing is saved for it.
            if (ContainsViewedId(sequenceId))
            {
                return;
            }

            viewedPacked = string.IsNullOrEmpty(viewedPacked)
                ? sequenceId
                : viewedPacked + Separator + sequenceId;
            Save();
        }

        public static bool IsViewed(EventSequenceData sequence)
        {
            return sequence != null && IsViewedId(sequence.SequenceId);
        }

        public static bool IsViewedId(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId))
            {
                return false;
            }

            EnsureLoaded();
            return ContainsViewedId(sequenceId);
        }

        public static bool IsUnlocked(EventSequenceData sequence)
        {
            if (sequence == null)
            {
                return false;
            }

            EnsureLoaded();
            // Unlock-all overrides the viewed list, but it does not mark anything as viewed, so
            // IsViewed still reports the real state.
            return unlockAll || ContainsViewedId(sequence.SequenceId);
        }

        public static void UnlockAll()
        {
            EnsureLoaded();
            unlockAll = true;
            Save();
        }

        public static void ResetForDebug()
        {
            EnsureLoaded();
            // Clears the in-memory state and saves it, so both PlayerPrefs keys are overwritten
            // rather than deleted.
            viewedPacked = string.Empty;
            unlockAll = false;
            Save();
        }

        private static void EnsureLoaded()
        {
            // The load runs once per session, and after that the static fields are the working
            // copy, written out by Save.
            if (loaded)
            {
                return;
            }

            viewedPacked = PlayerPrefs.GetString(ViewedIdsSaveKey, string.Empty);
            unlockAll = PlayerPrefs.GetInt(UnlockAllSaveKey, 0) != 0;
            loaded = true;
        }

        private static void Save()
        {
            PlayerPrefs.SetString(ViewedIdsSaveKey, viewedPacked);
            PlayerPrefs.SetInt(UnlockAllSaveKey, unlockAll ? 1 : 0);
            // PlayerPrefs.Save flushes to disk right away instead of waiting for the application
            // to quit.
            PlayerPrefs.Save();
        }

        private static bool ContainsViewedId(string sequenceId)
        {
            if (string.IsNullOrEmpty(viewedPacked))
            {
                return false;
            }

            // The string is split on every lookup, and RemoveEmptyEntries skips empty segments, so
            // an empty string or doubled separators add no ids.
            string[] ids = viewedPacked.Split(Separator, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < ids.Length; i++)
            {
                // Ordinal comparison makes the match exact and case-sensitive.
                if (string.Equals(ids[i], sequenceId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
