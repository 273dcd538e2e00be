/*
 * Sets up the mod when the game loads it. Plugin.Awake binds every configuration entry into static
 * fields, loads the profile store from the config folder, and then creates a hidden GameObject
 * that survives scene loads and carries WardrobeRunner. The runner's Awake reads Plugin.Store to
 * build the applier and the passport tabs, so the store must exist before the component is added.
 * Each frame the runner ticks the tabs. It stops ticking after five exceptions. It registers the
 * smoke sync in Awake and unregisters it in OnDestroy.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using QuickWardrobe.Game;
using QuickWardrobe.Net;
using QuickWardrobe.Profiles;
using QuickWardrobe.UI;
using UnityEngine;

namespace QuickWardrobe
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The name also serves as the folder name under the config path where profiles.json is
        /// kept.
        /// </summary>
        public const string PluginGuid = "QuickWardrobe";
        public const string PluginName = "QuickWardrobe";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Assigned at the start of Awake; other classes log through it, so it is null until the
        /// plugin has woken.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The tabs compare this value with the count they were built with on every tick and
        /// rebuild when the two differ.
        /// </summary>
        internal static ConfigEntry<int> SlotCount;
        internal static ConfigEntry<bool> ConfirmOverwrite;
        internal static ConfigEntry<TransitionMode> Transition;
        internal static ConfigEntry<float> SmokeLeadIn;
        internal static ConfigEntry<float> SmokeMinDuration;
        internal static ConfigEntry<int> FramesBetweenChanges;
        internal static ConfigEntry<bool> SyncSmokeToOthers;
        internal static ConfigEntry<bool> ShowSmokeFromOthers;
        internal static ConfigEntry<float> TabOffsetX;
        internal static ConfigEntry<float> TabOffsetY;
        internal static ConfigEntry<float> TabScale;
        internal static ConfigEntry<float> TabSpacing;
        internal static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// Shared by the whole mod and created before the runner, because the runner's Awake passes
        /// it to the tabs.
        /// </summary>
        internal static ProfileStore Store;

        private void Awake()
        {
            Log = Logger;

            // AcceptableValueRange limits the slot count to 1..9, so tab numbers stay single
            // digits.
            SlotCount = Config.Bind("General", "SlotCount", 5,
                new ConfigDescription("Number of profile slots shown next to the passport.", new AcceptableValueRange<int>(1, 9)));
            ConfirmOverwrite = Config.Bind("General", "ConfirmOverwrite", true,
                "Ask for confirmation before overwriting or clearing a slot that already holds a profile.");

            Transition = Config.Bind("Transition", "Mode", TransitionMode.Smoke,
                "Smoke: play the game's own spawn 'poof' around your character while the outfit changes. Instant: no effect.\n"
                + "Both modes change cosmetics one slot at a time through the game's own passport logic.");
            SmokeLeadIn = Config.Bind("Transition", "SmokeLeadInSeconds", 0.12f,
                new ConfigDescription("Delay between the poof starting and the first cosmetic change, so the change happens inside the smoke.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SmokeMinDuration = Config.Bind("Transition", "SmokeMinDurationSeconds", 0.6f,
                new ConfigDescription("Minimum length of the whole Smoke transition. Profile buttons ignore clicks until it finishes.",
                    new AcceptableValueRange<float>(0f, 2f)));
            FramesBetweenChanges = Config.Bind("Transition", "FramesBetweenChanges", 1,
                new ConfigDescription("Frames to wait between two cosmetic changes (both modes).", new AcceptableValueRange<int>(0, 10)));

            SyncSmokeToOthers = Config.Bind("Multiplayer", "SyncSmokeToOthers", true,
                "Tell other players (who also have QuickWardrobe) to show the poof on your character. Players without the mod simply ignore it.");
            ShowSmokeFromOthers = Config.Bind("Multiplayer", "ShowSmokeFromOthers", true,
                "Show the poof when another QuickWardrobe user applies a profile.");

            TabOffsetX = Config.Bind("UI", "TabOffsetX", 30f,
                "Gap between the passport page's left edge and the profile tabs (passport UI units).");
            TabOffsetY = Config.Bind("UI", "TabOffsetY", 0f,
                "Vertical offset of the profile tabs relative to the passport page's centre.");
            TabScale = Config.Bind("UI", "TabScale", 0.8f,
                new ConfigDescription("Scale of each profile tab (1 = same size as a cosmetic button).", new AcceptableValueRange<float>(0.4f, 1.5f)));
            TabSpacing = Config.Bind("UI", "TabSpacing", 54f,
                new ConfigDescription("Vertical distance between tabs (passport UI units).", new AcceptableValueRange<float>(20f, 120f)));

            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Log which game method was used for every slot change.");

            // Resolves to <BepInEx config folder>/QuickWardrobe/profiles.json and loads it before
            // any UI can read profiles.
            Store = new ProfileStore(System.IO.Path.Combine(Paths.ConfigPath, PluginName, "profiles.json"));
            Store.Load();

            var go = new GameObject("QuickWardrobe");
            // Hidden, not saved, and kept across scene loads, so one runner serves the whole
            // session.
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            // AddComponent runs WardrobeRunner.Awake at once, which is why Store is assigned above
            // this line.
            go.AddComponent<WardrobeRunner>();
            Log.LogInfo($"Loaded. Profiles file: {Store.FilePath}");
        }
    }

    /// <summary>
    /// Lives on its own DontDestroyOnLoad GameObject so the tab UI and the smoke sync keep working across scene loads.
    /// </summary>
    internal sealed class WardrobeRunner : MonoBehaviour
    {
        /// <summary>
        /// Cleared in OnDestroy only if it still points at this runner, so a later runner is not
        /// wiped out.
        /// </summary>
        internal static WardrobeRunner Instance { get; private set; }
        internal ProfileApplier Applier { get; private set; }

        private PassportProfileTabs tabs;
        /// <summary>
        /// Counts exceptions thrown by the tabs' Tick; Update stops calling Tick once it reaches
        /// five.
        /// </summary>
        private int uiErrorCount;

        private void Awake()
        {
            Instance = this;
            // The applier receives this MonoBehaviour, and the tabs share that applier to check
            // IsBusy and start applies.
            Applier = new ProfileApplier(this);
            tabs = new PassportProfileTabs(Applier, Plugin.Store);

            // Paired with Unregister in OnDestroy.
            SmokeSync.Register();
        }

        private void OnDestroy()
        {
            SmokeSync.Unregister();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // After five failures the tabs are no longer ticked, and any tab objects already built
            // stay as they are.
            if (uiErrorCount >= 5) return;
            try
            {
                tabs.Tick();
            }
            catch (System.Exception e)
            {
                // The fifth exception logs both its own error and the message that the tabs are
                // disabled.
                uiErrorCount++;
                Plugin.Log.LogError("Passport profile tabs error: " + e);
                if (uiErrorCount >= 5) Plugin.Log.LogError("Too many UI errors; profile tabs disabled for this session.");
            }
        }
    }
}
