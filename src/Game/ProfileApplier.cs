/*
 * Puts a saved profile back on the local character as a coroutine on the runner it is given. When
 * the transition mode is Smoke, it first spawns a poof, may send it to other players, and waits
 * for the lead-in. It then walks the profile's cosmetics in order, matches each saved option name
 * to an index, and changes only those that are found, unlocked and not already worn, with a pause
 * between changes. The smoke is kept up for its minimum duration, then IsBusy is cleared and the
 * per-entry results are handed to onDone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuickWardrobe.Net;
using QuickWardrobe.Profiles;
using UnityEngine;

namespace QuickWardrobe.Game
{
    /// <summary>
    /// Smoke spawns a poof and keeps it up for the lead-in and the minimum duration; Instant skips
    /// both waits and sends nothing.
    /// </summary>
    internal enum TransitionMode { Smoke, Instant }

    /// <summary>
    /// Applied and AlreadyWorn count as applied; the others are reported as skipped.
    /// </summary>
    internal enum SlotStatus { Applied, AlreadyWorn, Missing, Locked, Error }

    /// <summary>
    /// Kind holds the profile's own key string, so an entry whose kind cannot be resolved can still
    /// be reported.
    /// </summary>
    internal sealed class SlotResult
    {
        internal SlotResult(string kind, SlotStatus status)
        {
            Kind = kind;
            Status = status;
        }

        internal string Kind { get; }
        internal SlotStatus Status { get; }
    }

    /// <summary>
    /// Puts a profile back on one cosmetic kind at a time, through the passport's own SetOption, as a coroutine on the runner.
    /// </summary>
    internal sealed class ProfileApplier
    {
        private readonly MonoBehaviour runner;

        internal ProfileApplier(MonoBehaviour runner)
        {
            this.runner = runner;
        }

        /// <summary>
        /// True from Apply until its onDone runs.
        /// </summary>
        internal bool IsBusy { get; private set; }

        internal void Apply(Profile profile, Action<List<SlotResult>> onDone)
        {
            // Set before StartCoroutine, since the coroutine runs up to its first yield inside
            // that call. In Instant mode with nothing to change, it never yields, and onDone runs
            // before Apply returns.
            IsBusy = true;
            runner.StartCoroutine(Run(profile, onDone));
        }

        private IEnumerator Run(Profile profile, Action<List<SlotResult>> onDone)
        {
            // Taken before the lead-in, so the minimum duration is counted from the poof.
            float start = Time.unscaledTime;
            bool smoke = Plugin.Transition.Value == TransitionMode.Smoke;
            if (smoke)
            {
                PoofSpawner.SpawnPoof(Character.localCharacter.transform.position);
                if (Plugin.SyncSmokeToOthers.Value) SmokeSync.SendPoof();
                // The first change happens inside the smoke.
                yield return new WaitForSecondsRealtime(Plugin.SmokeLeadIn.Value);
            }

            var data = CosmeticSlots.GetLocalData();
            var cust = CosmeticSlots.GetCustomization();
            var results = new List<SlotResult>();
            bool changed = false;
            foreach (var entry in profile.Cosmetics)
            {
                var kind = CosmeticSlots.KindOf(entry.Key);
                // An unknown kind or an option name with no match both give -1 and end up as
                // Missing. When several options share a name, the first one wins.
                int index = kind == null ? -1 : Array.FindIndex(cust.options[(int)kind], o => o.name == entry.Value);
                SlotStatus status;
                // Checks run in this order, so a locked option that is already worn counts as
                // AlreadyWorn, not Locked.
                if (index < 0) status = SlotStatus.Missing;
                else if (data.cosmetics[(int)kind] == index) status = SlotStatus.AlreadyWorn;
                else if (!cust.options[(int)kind][index].unlocked) status = SlotStatus.Locked;
                else
                {
                    // The pause comes only before the second and later real changes, so skipped
                    // entries cost no frames. With FramesBetweenChanges 2 and three changes, the
                    // first happens at once and each of the others two frames after the previous
                    // one.
                    if (changed)
                        for (int i = 0; i < Plugin.FramesBetweenChanges.Value; i++) yield return null;
                    changed = true;
                    status = Change(kind.Value, index);
                }
                results.Add(new SlotResult(entry.Key, status));
            }

            // For example, with SmokeMinDuration 1 and a lead-in plus changes that took 0.4 s, the
            // routine waits 0.6 s more. A negative value means no wait.
            float left = start + Plugin.SmokeMinDuration.Value - Time.unscaledTime;
            if (smoke && left > 0f) yield return new WaitForSecondsRealtime(left);
            // Cleared before onDone, so the callback may start another Apply.
            IsBusy = false;
            onDone(results);
        }

        /// <summary>
        /// Exceptions from SetOption are caught, so one failing kind is reported as Error and the
        /// loop goes on to the next entry.
        /// </summary>
        private static SlotStatus Change(CosmeticType kind, int index)
        {
            try
            {
                PassportManager.instance.SetOption(kind, index);
                if (Plugin.VerboseLogging.Value) Plugin.Log.LogInfo($"{kind} changed to option {index} by PassportManager.SetOption.");
                return SlotStatus.Applied;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not change {kind}: {e.Message}");
                return SlotStatus.Error;
            }
        }
    }
}
