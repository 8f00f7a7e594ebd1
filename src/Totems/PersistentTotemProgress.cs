/*
 * Keeps a separate, per-profile kill tally for every body whose name starts with "ROI_" and writes
 * it to disk in the background. Harmony hooks on UserProfile.ApplyDeltaStatSheet read the game's
 * kill counts before and after each stat delta, and the postfix credits positive kill deltas to
 * that profile's TotemProgressStore. An Update loop, plus game-over, run-destroyed and quit
 * events, polls local users and queues saves. Saves are chained onto one writer task, so they run
 * one at a time in order. Write failures come back through a concurrent queue and are retried
 * during a later flush on the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Stats;
using UnityEngine;

namespace RiskOfInvincible.Totems
{
    public sealed class PersistentTotemProgress : MonoBehaviour
    {
        private static PersistentTotemProgress instance;
        private static ConfigEntry<string> resetRequest;
        private ManualLogSource log;
        private Harmony hooks;
        private string directory;
        /// <summary>
        /// Keyed by the normalized profile id. A key that failed to load goes into failed, so it is
        /// not reloaded on every poll.
        /// </summary>
        private readonly Dictionary<string, TotemProgressStore> stores = new Dictionary<string, TotemProgressStore>();
        private readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Reusable buffer of the native counts from the latest Observe call. Reset compares
        /// against it.
        /// </summary>
        private readonly Dictionary<string, ulong> snapshot = new Dictionary<string, ulong>();
        /// <summary>
        /// Filled once, on the first observation after BodyCatalog has bodies; later calls reuse
        /// the list.
        /// </summary>
        private readonly List<string> bodyNames = new List<string>();
        private Task writer = Task.CompletedTask;
        private readonly ConcurrentQueue<Tuple<TotemProgressStore, Exception>> writeErrors = new ConcurrentQueue<Tuple<TotemProgressStore, Exception>>();
        private float nextPoll;
        private bool warned;
        public static void Initialize(GameObject owner, ConfigFile config, ManualLogSource logger)
        {
            resetRequest = config.Bind("Totem Persistence", "ResetRequest", "", "Explicit per-profile reset: <profile-guid>:<unique-label>. Each label runs once for that profile. Choose a new label for another reset. Blank does nothing. Native history will not re-unlock reset levels. Saves remain in LocalAppData/RiskOfInvincible/Progression/Totems across mod removal/reinstallation.");
            instance = owner.AddComponent<PersistentTotemProgress>();
            instance.log = logger;
            instance.directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RiskOfInvincible", "Progression", "Totems");
            instance.hooks = new Harmony("com.example.riskofinvincible.core.totempersistence");
            // The prefix records native counts before the delta is applied. The postfix receives
            // the delta sheet as the first argument (__0) and credits it.
            instance.hooks.Patch(AccessTools.Method(typeof(UserProfile), nameof(UserProfile.ApplyDeltaStatSheet)),
                prefix: new HarmonyMethod(typeof(PersistentTotemProgress), nameof(BeforeStatsReceived)),
                postfix: new HarmonyMethod(typeof(PersistentTotemProgress), nameof(StatsReceived)));
            Run.onClientGameOverGlobal += instance.GameOver;
            Run.onRunDestroyGlobal += instance.RunDestroyed;
            logger.LogInfo("Independent Totem progress: " + instance.directory);
        }
        public static void Shutdown()
        {
            if (!instance) return;
            // Order matters here: poll the latest counts, queue saves, then block until every
            // queued write and retry has finished.
            instance.Poll();
            instance.Flush();
            instance.DrainWrites();
            Run.onClientGameOverGlobal -= instance.GameOver;
            Run.onRunDestroyGlobal -= instance.RunDestroyed;
            instance.hooks?.UnpatchSelf();
            Destroy(instance);
            instance = null;
        }
        public static ulong Kills(UserProfile profile, string body)
        {
            var definition = PerBodyStatDef.killsAs.FindStatDef(body);
            // Returns 0 when there is no profile or sheet, or when the body has no killsAs stat
            // definition.
            if (profile?.statSheet == null || definition == null) return 0ul;
            var native = profile.statSheet.GetStatValueULong(definition);
            // Only savable profiles with a file name use the store. If the store cannot load, `?.`
            // produces null and the native value is returned.
            return instance && profile.canSave && !string.IsNullOrWhiteSpace(profile.fileName)
                ? instance.Store(profile)?.ObserveNative(body, native) ?? native
                : native;
        }
        private TotemProgressStore Store(UserProfile profile)
        {
            var key = TotemProgressStore.NormalizeProfile(profile.fileName);
            if (stores.TryGetValue(key, out var store)) return store;
            // A profile that failed to load stays unread until restart; its files are left
            // untouched.
            if (failed.Contains(key)) return null;
            try
            {
                store = new TotemProgressStore(directory, profile.fileName);
                stores.Add(key, store);
                if (store.RecoveredBackup) log.LogWarning("Recovered independent Totem progress from its mirror for profile " + key);
                return store;
            }
            catch (Exception error)
            {
                failed.Add(key);
                log.LogError("Totem progress could not be loaded; files were preserved: " + error.Message);
                return null;
            }
        }
        private void Observe(UserProfile profile, StatSheet delta = null)
        {
            if (profile == null || !profile.canSave || profile.statSheet == null || string.IsNullOrWhiteSpace(profile.fileName) || BodyCatalog.bodyCount == 0) return;
            var store = Store(profile);
            if (store == null) return;
            if (bodyNames.Count == 0)
                for (var i = 0; i < BodyCatalog.bodyCount; i++)
                {
                    var body = BodyCatalog.GetBodyName((BodyIndex)i);
                    if (body != null && body.StartsWith("ROI_", StringComparison.Ordinal)) bodyNames.Add(body);
                }
            snapshot.Clear();
            var changed = false;
            foreach (var body in bodyNames)
            {
                var definition = PerBodyStatDef.killsAs.FindStatDef(body);
                if (definition == null) continue;
                var native = profile.statSheet.GetStatValueULong(definition);
                snapshot[body] = native;
                // Example: the prefix sees a native value of 10, and a delta of 3 is applied. The
                // postfix then credits 3, passing the post-delta native value of 13. The prefix
                // call has no delta, so it only observes.
                var sheetDelta = delta?.GetStatValueULong(definition) ?? 0ul;
                if (sheetDelta > 0)
                {
                    store.CreditNativeDelta(body, sheetDelta, native);
                    changed = true;
                }
                else store.ObserveNative(body, native);
            }
            // With no ROI body stat definitions, both the reset and the save are skipped.
            if (snapshot.Count == 0) return;
            var request = resetRequest.Value?.Trim() ?? "";
            // The request must have text on both sides of the first colon. For example,
            // "abc:first" resets only the profile that normalizes like "abc", under the key
            // "<id>:first".
            var separator = request.IndexOf(':');
            if (separator > 0 && separator < request.Length - 1 &&
                TotemProgressStore.NormalizeProfile(request.Substring(0, separator)) == store.ProfileId &&
                store.Reset(store.ProfileId + ":" + request.Substring(separator + 1).Trim(), snapshot))
            {
                // Saving and logging happen only when Reset returns true.
                QueueSave(store);
                log.LogInfo("Explicit Totem reset queued for profile " + store.ProfileId);
            }
            if (changed) QueueSave(store);
        }
        private static void BeforeStatsReceived(UserProfile __instance)
        {
            // Exceptions are caught so a failure never breaks the game's own stat application.
            if (instance) try { instance.Observe(__instance); } catch (Exception error) { instance.Warn(error); }
        }
        private static void StatsReceived(UserProfile __instance, StatSheet __0)
        {
            if (instance) try { instance.Observe(__instance, __0); } catch (Exception error) { instance.Warn(error); }
        }
        private void Poll()
        {
            try
            {
                foreach (var user in LocalUserManager.readOnlyLocalUsersList) Observe(user.userProfile);
            }
            catch (Exception error) { Warn(error); }
        }
        private void Update()
        {
            // Unscaled time keeps polling every two seconds even when the game is paused or
            // slowed.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 2f;
            Poll();
            Flush();
        }
        private void Flush()
        {
            // Errors produced on the writer thread are handled here on the main thread. The store
            // is asked to retry before the warning is logged.
            while (writeErrors.TryDequeue(out var failureData))
            {
                failureData.Item1.RetryWrite();
                Warn(failureData.Item2);
            }
            // Every loaded store is offered a save, and a null write snapshot makes QueueSave skip
            // it.
            try { foreach (var store in stores.Values) QueueSave(store); }
            catch (Exception error) { Warn(error); }
        }
        private void QueueSave(TotemProgressStore store)
        {
            var snapshot = store.CreateWriteSnapshot();
            if (snapshot == null) return;
            // Each continuation waits for the previous write, so saves for all profiles run on the
            // thread pool strictly in queue order. The snapshot is taken on the calling thread
            // before the write is queued.
            writer = writer.ContinueWith(_ =>
            {
                try { snapshot.Save(); }
                catch (Exception error) { writeErrors.Enqueue(Tuple.Create(store, error)); }
            }, TaskScheduler.Default);
        }
        private void DrainWrites()
        {
            // The first wait finishes the queued writes. Flush may then queue retries for
            // failures, and the second wait finishes those retries.
            writer.GetAwaiter().GetResult();
            Flush();
            writer.GetAwaiter().GetResult();
        }
        private void Warn(Exception error)
        {
            // Only the first failure is logged for the lifetime of this component, which keeps a
            // failing disk from flooding the log.
            if (!warned) log.LogError("Independent Totem progress write/observation failed; retaining in-memory progress: " + error.Message);
            warned = true;
        }
        private void GameOver(Run run, RunReport report) { Poll(); Flush(); }
        private void RunDestroyed(Run run) { Poll(); Flush(); }
        private void OnApplicationQuit() { Poll(); Flush(); DrainWrites(); }
    }

    public static class TotemMasteryTargets
    {
        public static void Migrate(ConfigFile config, params ConfigEntry<int>[] goals)
        {
            var configRevision = config.Bind("Totem Progression", "MasteryTargetsRevision", 0, "Internal revision for the one-time migration of legacy 30,000-kill mastery defaults. Does not reset kills.");
            foreach (var goal in goals)
            {
                // Each per-goal entry defaults to the global revision. Once that revision is 1 or
                // higher, goals added later are skipped.
                var migration = config.Bind("Totem Progression Migration",
                    goal.Definition.Key, configRevision.Value, "Internal per-Totem migration revision. Never changes saved kills.");
                if (migration.Value >= 1) continue;
                // For example, the key "FooMasteryKills" gives the body "ROI_FooBody".
                var prefix = goal.Definition.Key.Replace("MasteryKills", "");
                goal.Value = TotemProgressRules.MigrateLegacyGoal("ROI_" + prefix + "Body", goal.Value, migration.Value);
                // Setting the revision to 1 makes the migration run only once for this goal.
                migration.Value = 1;
            }
        }
    }
}
