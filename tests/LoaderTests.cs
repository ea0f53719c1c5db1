/*
 * Checks the plug-in loader through the Loaded fixture, which has already run WEInit.load. Window
 * calls go through Editor.Run, so they happen on the thread that owns the hook, and Run returns
 * the texts of any message boxes shown. Recorder.Heard and WEInit's private lists are static and
 * shared by every test. Tests therefore filter Heard by window handle or compare list counts
 * before and after a run, rather than expecting a clean state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using pluginTest;
using Xunit;

namespace Tests
{
    public class LoaderTests : IClassFixture<Loaded>
    {
        private Loaded loaded;
        /// <summary>
        /// Reads WEInit's private static wndProcs list by reflection. Its Count stands for the
        /// number of subclassed windows.
        /// </summary>
        private IList watched = (IList)typeof(WEInit).GetField("wndProcs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// xUnit builds the Loaded fixture once for this class and hands it to every test instance,
        /// so the plug-ins are already registered.
        /// </summary>
        public LoaderTests(Loaded loaded)
        {
            this.loaded = loaded;
        }

        [Fact]
        public void MyCoolPluginAnswersThroughItsOwnNotifier()
        {
            // Built outside load(), so the test drives its notifier directly. Only the exact,
            // case-sensitive About caption is expected to show "Cool". "About" and the upper-cased
            // caption show nothing.
            MyCoolPlugin plugin = new MyCoolPlugin();
            List<string> shown = Editor.Run(delegate
            {
                plugin.RegisterNotify();
                plugin.Notifier._fireRegisterEvent();
                plugin.Notifier._fireWindowCreated("#32770", EditorHost.AboutCaption, (IntPtr)1);
                plugin.Notifier._fireWindowCreated("#32770", "About", (IntPtr)1);
                plugin.Notifier._fireWindowCreated("#32770", EditorHost.AboutCaption.ToUpper(), (IntPtr)1);
            });
            Assert.Equal(new string[] { "Hello WorldEdit!", "Cool" }, shown);
        }

        [Fact]
        public void LoadRegistersEachPluginAndSkipsADllThatIsNoAssembly()
        {
            // Exactly one box, and exactly one "registered" entry in the shared log, show that
            // each plug-in registered once. They also show that the junk DLL did not stop the
            // load.
            Assert.Equal(new string[] { "Hello WorldEdit!" }, loaded.Boxes);
            Assert.Equal(new string[] { "registered" }, Recorder.Heard.FindAll(delegate(string heard) { return heard == "registered"; }));
        }

        [Fact]
        public void SettingTheTitleOfAnActivatedWindowTellsThePlugins()
        {
            IntPtr dialog = IntPtr.Zero;
            List<string> shown = Editor.Run(delegate
            {
                dialog = EditorHost.CreateWindow("#32770", "");
                EditorHost.SetActiveWindow(dialog);
                EditorHost.SetWindowText(dialog, EditorHost.AboutCaption);
            });
            // The created entry carries the caption set after activation, not the empty title
            // given to CreateWindow.
            Assert.Equal(new string[] { "created #32770|" + EditorHost.AboutCaption + "|" + dialog }, Recorder.About(dialog));
            Assert.Equal(new string[] { "Cool" }, shown);
            Assert.Equal(EditorHost.AboutCaption, WEInit.GetText(dialog));
        }

        [Fact]
        public void DestroyingAWindowTellsThePluginsAndEndsItsSubclass()
        {
            IntPtr window = IntPtr.Zero;
            int subclassed = 0;
            Editor.Run(delegate
            {
                window = EditorHost.CreateWindow("Edit", "Terrain");
                EditorHost.SetActiveWindow(window);
                // Taken after activation, so the count already includes this window's subclass.
                // After the destroy the count should be one lower.
                subclassed = watched.Count;
                EditorHost.DestroyWindow(window);
            });
            // No created entry is expected, because the title was never set after activation.
            Assert.Equal(new string[] { "destroyed Edit|Terrain|" + window }, Recorder.About(window));
            Assert.Equal(subclassed - 1, watched.Count);
        }

        [Fact]
        public void APluginNotYetRegisteredIsPassedOverWhenAWindowComesAndGoes()
        {
            // WEInit's private static plug-in list, read by reflection.
            IList plugins = (IList)typeof(WEInit).GetField("plugins", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            MyCoolPlugin unregistered = new MyCoolPlugin();
            IntPtr box = IntPtr.Zero;
            // As in load(), where a plugin's register handler opens a box before the next plugin is registered.
            plugins.Add(unregistered);
            // The finally removes the extra plug-in even if Run throws, so later tests see the
            // original list.
            try
            {
                Editor.Run(delegate
                {
                    box = EditorHost.CreateWindow("#32770", "");
                    EditorHost.SetActiveWindow(box);
                    EditorHost.SetWindowText(box, "Hello WorldEdit!");
                    EditorHost.DestroyWindow(box);
                });
            }
            finally
            {
                plugins.Remove(unregistered);
            }
            // Recorder still hears both events, so the unregistered entry does not block the
            // notices.
            Assert.Equal(new string[] { "created #32770|Hello WorldEdit!|" + box, "destroyed #32770|Hello WorldEdit!|" + box }, Recorder.About(box));
        }

        [Fact]
        public void AWindowIsSubclassedOnceAndWatchedFromItsFirstActivation()
        {
            IntPtr window = IntPtr.Zero;
            // With two activations, the count should still rise by exactly one.
            int before = watched.Count;
            Editor.Run(delegate
            {
                window = EditorHost.CreateWindow("Edit", "");
                EditorHost.SetWindowText(window, "Before");
                EditorHost.SetActiveWindow(window);
                EditorHost.SetActiveWindow(window);
                EditorHost.SetWindowText(window, "After");
            });
            Assert.Equal(before + 1, watched.Count);
            // "Before" was set before the first activation, so only "After" is reported.
            Assert.Equal(new string[] { "created Edit|After|" + window }, Recorder.About(window));
        }

        [Fact]
        public void DestroyingTheMainWindowRemovesTheHookUnreported()
        {
            IntPtr mainWindow = IntPtr.Zero;
            IntPtr later = IntPtr.Zero;
            Editor.Run(delegate
            {
                mainWindow = EditorHost.CreateWindow(EditorHost.MainWindowClass, "Main");
                EditorHost.DestroyWindow(mainWindow);
                later = EditorHost.CreateWindow("Edit", "");
                EditorHost.SetActiveWindow(later);
                EditorHost.SetWindowText(later, "Unwatched");
                // load() runs once per process, so a removed hook is put back for the other tests.
                if (Recorder.About(later).Count == 0)
                {
                    // Runs inside Run because the hook belongs to the editor thread. It runs only
                    // when the later window went unreported, which means the hook really was
                    // removed.
                    typeof(WEInit).GetMethod("SetWindowCreateHook", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                }
            });
            // The main window's destruction is expected to go unreported to the plug-ins.
            Assert.Empty(Recorder.About(mainWindow));
            Assert.Empty(Recorder.About(later));
        }
    }
}
