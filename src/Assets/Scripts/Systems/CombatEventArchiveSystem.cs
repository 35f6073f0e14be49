/*
 * Remembers across sessions which combat event sequences have been seen, as a set of ids kept in
 * one PlayerPrefs string joined by '|'. An id is the trigger id when that has non-whitespace text,
 * and otherwise the sequence's own id. The set loads lazily on first use and is rewritten in full
 * and saved whenever an id is added or the set is cleared.
 */
using System;
using System.Collections.Generic;
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// 戦闘中に一度閲覧した戦闘前後シーケンスを記録し、同じ設定が再生されないようにする。
    /// </summary>
    public static class CombatEventArchiveSystem
    {
        private const string ViewedIdsSaveKey = "game.combat_event.viewed_ids";
        private const char Separator = '|';

        /// <summary>
        /// Ordinal comparison, so ids that differ only in case count as different.
        /// </summary>
        private static readonly HashSet<string> viewedIds = new HashSet<string>(StringComparer.Ordinal);
        private static bool loaded;

        /// <summary>
        /// An id that resolves to null, empty or whitespace is never stored, so it always reads as
        /// not viewed.
        /// </summary>
        public static bool IsViewed(string triggerId, EventSequenceData sequence)
        {
            string id = ResolveId(triggerId, sequence);
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            EnsureLoaded();
            return ContainsViewedId(id);
        }

        public static void MarkViewed(string triggerId, EventSequenceData sequence)
        {
            string id = ResolveId(triggerId, sequence);
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            EnsureLoaded();
            // An id already in the set returns early, so repeat calls do not rewrite storage.
            if (viewedIds.Contains(id))
            {
                return;
            }

            viewedIds.Add(id);
            Save();
        }

        public static void ResetForDebug()
        {
            EnsureLoaded();
            viewedIds.Clear();
            Save();
        }

        private static string ResolveId(string triggerId, EventSequenceData sequence)
        {
            if (!string.IsNullOrWhiteSpace(triggerId))
            {
                return triggerId;
            }

            // The sequence id is returned as it is; if it is blank, the callers treat the trigger
            // as having no id.
            if (sequence != null)
            {
                return sequence.SequenceId;
            }

            return string.Empty;
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            viewedIds.Clear();
            string raw = PlayerPrefs.GetString(ViewedIdsSaveKey, string.Empty);
            if (!string.IsNullOrEmpty(raw))
            {
                // Empty pieces, such as those from a doubled separator, are dropped.
                string[] ids = raw.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < ids.Length; i++)
                {
                    viewedIds.Add(ids[i]);
                }
            }

            loaded = true;
        }

        private static void Save()
        {
            // An empty set is stored as an empty string, which loading reads as no ids.
            if (viewedIds.Count == 0)
            {
                PlayerPrefs.SetString(ViewedIdsSaveKey, string.Empty);
                PlayerPrefs.Save();
                return;
            }

            string[] ids = new string[viewedIds.Count];
            viewedIds.CopyTo(ids);
            PlayerPrefs.SetString(ViewedIdsSaveKey, string.Join(Separator.ToString(), ids));
            PlayerPrefs.Save();
        }

        private static bool ContainsViewedId(string id)
        {
            return viewedIds.Contains(id);
        }
    }
}
