/*
 * xUnit tests load the plug-in into the game scene as the example host does and capture console
 * output in a StringWriter. They press tabs and dialog buttons through Engine.Click, step frames,
 * and check labels, status text, worn cosmetics, poofs and sent messages. Scene objects, the
 * console and the keyboard are static, so test parallelization is turned off for the assembly.
 * HostTest gives each test its own temporary config folder and clears the whole scene before and
 * after. Calling Start again in the middle of a test acts as a restart that reads the same folder.
 */
using System.Text.RegularExpressions;
using BepInEx;
using Networking;
using Stubs;
using TMPro;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickWardrobe.Tests
{
    /// <summary>Loads the plug-in into the game's scene as the example host does.</summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh folder, which
        /// Dispose deletes.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        protected readonly StringWriter Log = new StringWriter();
        protected BaseUnityPlugin Loaded;

        protected HostTest()
        {
            // Log lines and warnings go to Log, so tests can search them with Contains or Regex.
            Console.SetOut(Log);
            Start();
        }

        protected void Start()
        {
            // everything: true also removes objects kept by DontDestroyOnLoad, such as the
            // loader's manager. A second Start therefore loads a fresh plug-in that must read its
            // profiles back from Dir.
            Engine.Unload(everything: true);
            Paths.ConfigPath = Dir;
            GameScene.Load();
            Loaded = Loader.LoadPlugins(typeof(Plugin).Assembly).Single();
        }

        public void Dispose()
        {
            Engine.Unload(everything: true);
            // Shift is static, so a test that holds it must not leave it pressed for the next one.
            Keyboard.current.shiftKey.isPressed = false;
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// For example, Set("General", "SlotCount", "3") parses "3" to the entry's type and clamps
        /// it to its range.
        /// </summary>
        protected void Set(string section, string key, string value) => Loaded.Config[section, key].SetSerializedValue(value);

        protected static void Open()
        {
            GameScene.SetPassportOpen(true);
            // One frame lets the plug-in's Update run with the passport open before anything is
            // checked.
            Engine.Frame();
        }

        protected static void Click(string name, bool right = false)
        {
            Assert.True(Engine.Click(name, right), name + " is not shown");
            // 0.3 s is 18 frames, enough for a dialog or save to settle. Applies with smoke wait
            // longer, so those tests add Engine.Wait(1f).
            Engine.Wait(0.3f);
        }

        /// <summary>
        /// Null when no active object has that name, as for Question once the dialog is gone.
        /// </summary>
        protected static string Text(string name) => Engine.Find(name)?.GetComponent<TextMeshProUGUI>().text;

        private static TextMeshProUGUI Label(int slot) =>
            Engine.Find("ProfileButton" + slot).transform.Find("Number").GetComponent<TextMeshProUGUI>();

        protected static string LabelText(int slot) => Label(slot).text;
        /// <summary>
        /// Only the bold style is checked here, not the border colour that the example host also
        /// compares.
        /// </summary>
        protected static bool Lit(int slot) => Label(slot).fontStyle == FontStyles.Bold;
        protected static UnityEngine.Transform Page => PassportManager.instance.uiObject.transform.Find("Canvas/Panel/Panel");
    }

    public class TabTests : HostTest
    {
        [Fact]
        public void OpeningThePassportShowsTheTabsBesideItsPageAndClosingHidesThem()
        {
            Open();
            var tabs = Engine.Find("QuickWardrobe_ProfileTabs");
            Assert.Equal(Page, tabs.transform.parent);
            // Five tabs by default, each empty one labelled with its number and a small dash;
            // there is no sixth.
            Assert.Equal(Enumerable.Range(1, 5).Select(n => n + "<size=55%> -</size>"), Enumerable.Range(1, 5).Select(LabelText));
            Assert.Null(Engine.Find("ProfileButton6"));

            // The passport is closed through its flag, and one frame later the tabs object is
            // inactive but still exists.
            PassportManager.instance.isOpen = false;
            Engine.Frame();
            Assert.False(tabs.activeSelf);
        }

        [Fact]
        public void APageAtAnotherPathIsFoundThroughItsMaskWithAWarning()
        {
            var page = Page;
            // Renaming the page breaks the usual "Canvas/Panel/Panel" path, so the plug-in has to
            // find the page another way and log a warning.
            page.name = "Page";
            Open();
            Assert.Equal(page, Engine.Find("QuickWardrobe_ProfileTabs").transform.parent);
            Assert.Contains("attaching tabs to 'Page' instead", Log.ToString());
        }

        [Fact]
        public void WithoutAPageTheTabsWarnOnceAndAreNotRebuiltEveryFrame()
        {
            PassportManager.instance.uiObject = null;
            PassportManager.instance.isOpen = true;
            // 60 frames with no page must produce the warning exactly once, not once per frame.
            Engine.Wait(1f);
            Assert.Single(Regex.Matches(Log.ToString(), "Could not locate the passport page"));
        }

        [Fact]
        public void ANewSceneOrAChangedSlotCountRebuildsTheTabs()
        {
            Open();
            // The new slot count is picked up on the next frame without reopening the passport.
            Set("General", "SlotCount", "3");
            Engine.Frame();
            Assert.NotNull(Engine.Find("ProfileButton3"));
            Assert.Null(Engine.Find("ProfileButton4"));

            // After the scene is reloaded, the tabs must attach to the new scene's page.
            GameScene.Load();
            Open();
            Assert.Equal(Page, Engine.Find("QuickWardrobe_ProfileTabs").transform.parent);
        }
    }

    public class ProfileTests : HostTest
    {
        public ProfileTests() => Open();

        [Fact]
        public void RightClickOnAnEmptyTabSavesTheOutfit()
        {
            Click("ProfileButton1", right: true);
            Assert.Equal("Saved current outfit to Profile 1.", Text("Status"));
            Assert.Equal("1", LabelText(1));
        }

        [Fact]
        public void RightClickOnAFilledTabAsksBeforeOverwriting()
        {
            Click("ProfileButton1", right: true);
            // Wearing Cap makes the outfit differ from slot 1, so saving again asks first, and
            // after Cancel the tab is no longer lit.
            Click("Cap");
            Click("ProfileButton1", right: true);
            Assert.Equal("Overwrite Profile 1?", Text("Question"));
            Click("Cancel");
            Assert.False(Lit(1));
            Click("ProfileButton1", right: true);
            Click("Confirm");
            Assert.True(Lit(1));

            // With confirmation off, the right-click overwrites at once and no question is shown.
            Set("General", "ConfirmOverwrite", "false");
            Click("Tan");
            Click("ProfileButton1", right: true);
            Assert.Null(Text("Question"));
            Assert.True(Lit(1));
        }

        [Fact]
        public void ShiftRightClickClearsAFilledTabAndReportsAnEmptyOne()
        {
            Click("ProfileButton1", right: true);
            Keyboard.current.shiftKey.isPressed = true;
            Click("ProfileButton2", right: true);
            Assert.Equal("Profile 2 is already empty.", Text("Status"));
            Click("ProfileButton1", right: true);
            Assert.Equal("Clear Profile 1?", Text("Question"));
            Click("Confirm");
            Assert.Equal("Profile 1 cleared.", Text("Status"));
            Assert.Equal("1<size=55%> -</size>", LabelText(1));
        }

        [Fact]
        public void TheLastAppliedOfSeveralMatchingTabsIsHighlighted()
        {
            // Both slots hold the same outfit, so slot 1 is lit first; after slot 2 is applied,
            // only slot 2 is.
            Click("ProfileButton1", right: true);
            Click("ProfileButton2", right: true);
            Assert.True(Lit(1));
            Click("ProfileButton2");
            Engine.Wait(1f);
            Assert.False(Lit(1));
            Assert.True(Lit(2));
        }

        [Fact]
        public void ProfilesAreThereAgainAfterARestart()
        {
            Click("ProfileButton3", right: true);
            // A restart with the same config folder, checking that the saved slot is read back.
            Start();
            Open();
            Assert.Equal("3", LabelText(3));
        }
    }

    public class ApplyTests : HostTest
    {
        public ApplyTests()
        {
            Open();
            Click("ProfileButton1", right: true);
        }

        [Fact]
        public void LeftClickPutsTheOutfitBackOnOneCosmeticAtATimeInsideThePoof()
        {
            // Three cosmetics are moved off option 0, so undoing them one per change makes the
            // count of non-zero cosmetics go 3, 2, 1, 0.
            foreach (var option in new[] { "Tan", "Sleepy", "Cap" }) Click(option);
            PoofSpawner.spawned.Clear();
            // No wait after this click, so the poof is checked at the moment the apply starts.
            Engine.Click("ProfileButton1");
            Assert.Equal(Character.localCharacter.transform.position, Assert.Single(PoofSpawner.spawned));
            // A save attempted while the apply is still running must not happen, which the empty
            // label of tab 2 confirms at the end.
            Engine.Click("ProfileButton2", right: true);
            var changed = new List<int>();
            for (int frame = 0; frame < 60; frame++)
            {
                changed.Add(Character.localCharacter.data.cosmetics.Count(i => i != 0));
                Engine.Frame();
            }
            Assert.Equal(new[] { 3, 2, 1, 0 }, changed.Distinct());
            Assert.Equal("Profile 1 applied.", Text("Status"));
            Assert.True(Lit(1));
            Assert.Equal("2<size=55%> -</size>", LabelText(2));
        }

        [Fact]
        public void MissingAndLockedCosmeticsAreSkippedAndAnEmptyTabSaysSo()
        {
            var file = Path.Combine(Dir, "QuickWardrobe", "profiles.json");
            // Editing the saved file makes the Eyes entry name an option that is not found and the
            // Hat entry name a locked one.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"Round\"", "\"Monocle\"").Replace("\"None\"", "\"Crown\""));
            Start();
            Open();
            Click("ProfileButton1");
            Engine.Wait(1f);
            Assert.Equal("Profile 1 applied.\nSkipped: Eyes missing, Hat locked", Text("Status"));
            Click("ProfileButton2");
            Assert.Equal("Profile 2 is empty.\nRight-click to save your current outfit.", Text("Status"));
        }
    }

    public class SmokeSyncTests : HostTest
    {
        public SmokeSyncTests()
        {
            Open();
            Click("ProfileButton1", right: true);
            // The message and poofs from setup are cleared, so each test counts only its own.
            NetworkClient.Sent.Clear();
            PoofSpawner.spawned.Clear();
        }

        [Fact]
        public void AnotherPlayersProfileShowsAPoofOnTheirCharacterUnlessTurnedOff()
        {
            Click("ProfileButton1");
            Engine.Wait(1f);
            // Exactly one message is sent per apply with smoke.
            var sent = Assert.Single(NetworkClient.Sent);
            Start();
            NetworkClient.Deliver(sent, 2);
            // Delivered with 2, the poof appears at the position of the second character.
            Assert.Equal(Character.allCharacters[1].transform.position, Assert.Single(PoofSpawner.spawned));

            // With ShowSmokeFromOthers off, delivering the same message again adds no poof, so the
            // count stays at one.
            Set("Multiplayer", "ShowSmokeFromOthers", "false");
            NetworkClient.Deliver(sent, 2);
            Assert.Single(PoofSpawner.spawned);
        }

        [Theory]
        [InlineData("Multiplayer", "SyncSmokeToOthers", "false", 1)]
        [InlineData("Transition", "Mode", "Instant", 0)]
        public void NothingIsSentWithSyncOffOrInInstantMode(string section, string key, string value, int poofs)
        {
            Set(section, key, value);
            Click("ProfileButton1");
            Engine.Wait(1f);
            Assert.Empty(NetworkClient.Sent);
            Assert.Equal(poofs, PoofSpawner.spawned.Count);
        }
    }
}
