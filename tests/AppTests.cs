/*
 * Each App test writes a fresh ini, sets the display to Before and hands a script to Run. Run
 * starts App's Main on the shared Ui thread, waits for the foreground hook, runs the script on the
 * test thread, then posts Application.Exit and waits for Main's cleanup. Scripts press real keys,
 * click tray items through Invoke, and read or write NativeMethods directly, then poll with Until.
 * Every test shares the ini file, the display values and the one UI thread, which is why parallel
 * runs are off. The two command-line switches run the assembly as its own mono process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RendaRio.Tests
{
    /// <summary>
    /// The program as it starts: Main runs on the tests' UI thread while a script on the test's thread
    /// drives it through the keys (xdotool), the tray menu and the display's settings, with the
    /// stand-in in stubs/ for Windows. The ini lives in a folder of the tests' own.
    /// </summary>
    public class AppTests
    {
        /// <summary>
        /// In the expected arrays, the first, fourth and fifth elements follow the chosen preset's
        /// speed, acceleration flag and wheel (15, 1 and 5 for はやい), while 6 and 10 stay as here.
        /// </summary>
        static readonly int[] Before = { 10, 6, 10, 1, 3 };
        static readonly string Ini;

        static AppTests()
        {
            // This is set before App is first touched, because the reflection read below runs
            // App's static initializer; whatever App takes from the environment then sees this
            // per-process folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "rendario-tests-" + Process.GetCurrentProcess().Id));
            Ini = (string)typeof(App).GetField("IniPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void StartRegistersTheHotkeysAndBuildsTheTrayMenu()
        {
            Run("", app =>
            {
                // No other client holds the keys here, so hkfail is present but empty, unlike a
                // missing key, which IniValue reports as null.
                Assert.Equal("", IniValue("hkfail"));
                // The empty strings stand for the two separators.
                Assert.Equal(new[] { "ふつう", "ゆっくり（細かい作業）", "はやい（大きな画面）", "ゲーム（加速なし）", "元の設定に戻す", "",
                    "アプリごとに自動で切り替える", "切り替えた時に知らせる", "勝手に変わったら戻す（ドライバー・更新対策）", "設定（プリセット・アプリ）…", "",
                    "Windows の起動時に動かす", "終わる（元の設定に戻す）" }, On(app, () => Menu(app).Select(i => i.Text)));
            });
        }

        [Fact]
        public void AHotkeyHeldByAnotherClientIsWarnedOfInTheMenu()
        {
            // A second X connection takes Ctrl+Alt+1 before App starts, so App's own grab of that
            // key finds it held.
            IntPtr other = XOpenDisplay(null);
            try
            {
                // In X11, 4|8 are ControlMask and Mod1Mask (Alt), the two 1s are GrabModeAsync,
                // and keysym '1' is the digit key.
                XGrabKey(other, XKeysymToKeycode(other, (IntPtr)'1'), 4 | 8, XDefaultRootWindow(other), false, 1, 1);
                // XSync makes the server apply the grab before Run starts, rather than leaving it
                // buffered.
                XSync(other, false);
                Run("", app => Assert.Equal("※ Ctrl+Alt+1 はほかのアプリが使用中", On(app, () => Menu(app).First().Text)));
            }
            finally { XCloseDisplay(other); }
        }

        [Fact]
        public void AChosenPresetIsWrittenAndTheOriginalKeptInTheIni()
        {
            Run("", app =>
            {
                // PerformClick must run on App's thread, hence On; the 0 only gives the Func a
                // result.
                On(app, () => { Menu(app).First(i => i.Text == "はやい（大きな画面）").PerformClick(); return 0; });
                Assert.Equal(new[] { 15, 6, 10, 1, 5 }, NativeMethods.Read());
                // The values seen at start are kept as orig, and dirty=1 records that the display
                // no longer holds them.
                Assert.Equal(("10,6,10,1,3", "1"), (IniValue("orig"), IniValue("dirty")));
                // Hotkeys arrive asynchronously through xdotool, so each one is followed by
                // polling the first value.
                Key("ctrl+alt+2");
                Until(() => NativeMethods.Read()[0] == 5);
                Assert.Equal(new[] { 5, 6, 10, 0, 2 }, NativeMethods.Read());
                Key("ctrl+alt+0");
                Until(() => NativeMethods.Read()[0] == 10);
                Assert.Equal(Before, NativeMethods.Read());
            });
        }

        [Fact]
        public void EndingPutsBackTheOriginalThatADirtyIniHolds()
        {
            // The last run ended without putting its original back, so the display's values are not it.
            Run("orig=7,6,10,0,4\r\ndirty=1", app =>
            {
                Key("ctrl+alt+3");
                Until(() => NativeMethods.Read()[0] == 15);
            });
            // Run has already ended Main here, so this is what ending left: the dirty ini's orig
            // rather than Before, with dirty set back to 0.
            Assert.Equal(new[] { 7, 6, 10, 0, 4 }, NativeMethods.Read());
            Assert.Equal("0", IniValue("dirty"));
        }

        [Fact]
        public void SelftestPrintsOk()
        {
            var (code, output) = Command("--selftest");
            Assert.StartsWith("OK selftest", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void MeasurePrintsTheStartAndTheMemoryAndEnds()
        {
            var (code, output) = Command("--measure");
            // The pattern requires ready_ms first and the memory figures on the next line; \r?
            // accepts either line ending.
            Assert.Matches(@"^ready_ms=\d+\r?\nmem_mb=[\d.]+ private_mb=[\d.]+", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void TheBadgeOfASwitchHidesAgain()
        {
            Run("", app =>
            {
                var badge = Field<Badge>(app, "badge");
                Key("ctrl+alt+1");
                Until(() => badge.Visible);
                // Timing starts once the badge shows, so the range bounds how long it stayed
                // visible; if it never hides, Until stops at 3 s and the assertion fails.
                var shown = Stopwatch.StartNew();
                Until(() => !badge.Visible);
                Assert.False(badge.Visible);
                Assert.InRange(shown.ElapsedMilliseconds, 800, 2500);
            });
        }

        [Fact]
        public void AChangeFromOutsideIsUndoneOrBecomesTheOriginal()
        {
            // With keep=1, an outside write while a preset is active is overwritten back to 15,
            // and one made while the original is active becomes the new orig.
            Run("keep=1", app =>
            {
                Key("ctrl+alt+3");
                Until(() => NativeMethods.Read()[0] == 15);
                NativeMethods.Write(new[] { 3, 6, 10, 1, 5 });
                Until(() => NativeMethods.Read()[0] == 15);
                Assert.Equal(15, NativeMethods.Read()[0]);
                Key("ctrl+alt+0");
                Until(() => NativeMethods.Read()[0] == 10);
                NativeMethods.Write(new[] { 8, 6, 10, 1, 3 });
                Until(() => IniValue("orig") == "8,6,10,1,3");
                Assert.Equal("8,6,10,1,3", IniValue("orig"));
            });
        }

        [Fact]
        public void AnAppComingToTheFrontSwitchesToItsPresetAndIsListed()
        {
            // In both runs xterm.exe is listed as recent, but only with auto=1 does the display
            // switch to p3's speed 15; with auto=0 it stays at 10.
            foreach (var auto in new[] { "1", "0" })
                Run("auto=" + auto + "\r\np3=はやい|15|1|5|xterm.exe", app =>
                {
                    using (var xterm = Process.Start("xterm", "-e sleep 30"))
                    {
                        // search --sync blocks until the process has a window, and the trimmed
                        // window id is then focused to bring it to the front.
                        Xdotool("windowfocus " + Xdotool("search --sync --pid " + xterm.Id).Trim());
                        Until(() => On(app, () => Field<List<string>>(app, "recent").FirstOrDefault()) == "xterm.exe");
                        Assert.Equal("xterm.exe", On(app, () => Field<List<string>>(app, "recent").FirstOrDefault()));
                        Assert.Equal(auto == "1" ? 15 : 10, NativeMethods.Read()[0]);
                        xterm.Kill();
                    }
                });
        }

        /// <summary>
        /// Starts the program as a user does, with this ini (the first-run balloon seen) and the display
        /// at Before, runs script beside it once it is up, then ends it as 終わる does.
        /// </summary>
        static void Run(string ini, Action<App> script)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ini));
            // seen=1 comes first, so a later seen line in ini would override it.
            File.WriteAllText(Ini, "seen=1\r\n" + ini);
            NativeMethods.Write(Before);
            // Main blocks in its message loop, so the task ends only after Main returns and the
            // cleanup below is done.
            var main = Ui.Start(() =>
            {
                typeof(App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
                // As at the process' end: App, its tray icon and its badge go (Mono's Exit closes only
                // the open forms, which App never is), the stand-in frees the hotkeys as Windows does,
                // and Main's mutex is let go.
                var made = Running();
                Field<NotifyIcon>(made, "tray").Dispose();
                Field<Badge>(made, "badge").Dispose();
                made.Dispose();
                // Only the owning thread may release a mutex, and this runs on the same thread
                // Main ran on.
                using (var mutex = Mutex.OpenExisting("RendaRioSpeed")) mutex.ReleaseMutex();
                Application.DoEvents();
            });
            App app = null;
            try
            {
                // The start ends with the foreground hook, and the loop runs after it.
                Until(() => (app = Running()) != null && Field<NativeMethods.WinEventProc>(app, "fgProc") != null);
                // A blocking round-trip through Invoke shows that the message loop is pumping
                // before the script starts.
                On(app, () => 0);
                script(app);
            }
            finally
            {
                // Exit is posted to App's own thread without waiting, because Main's return is
                // awaited next; GetResult rethrows anything Main or the cleanup threw.
                app?.BeginInvoke(new Action(Application.Exit));
                main.GetAwaiter().GetResult();
                Thread.Sleep(200);
            }
        }

        /// <summary>App hooks Application.ApplicationExit when it is made: the newest hook is the App of Main.</summary>
        static App Running()
        {
            var exit = (EventHandler)typeof(Application).GetField("ApplicationExit", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Disposed Apps from earlier runs can still be attached, so the newest one not
            // disposed is taken.
            return exit?.GetInvocationList().Select(d => d.Target).OfType<App>().LastOrDefault(a => !a.IsDisposed);
        }

        static (int, string) Command(string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Output is drained asynchronously before the wait, so a full pipe cannot stall
                // the child; after 30 s it is killed, and the second wait lets ExitCode be read.
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(30000)) p.Kill();
                p.WaitForExit();
                return (p.ExitCode, output.Result);
            }
        }

        static string Xdotool(string args)
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output; }
        }

        static void Key(string keys) { Xdotool("key " + keys); }

        static void Until(Func<bool> done)
        {
            // This polls every 20 ms for at most 3 s and returns without throwing, so each caller
            // follows it with its own assertion.
            for (var sw = Stopwatch.StartNew(); !done() && sw.ElapsedMilliseconds < 3000; ) Thread.Sleep(20);
        }

        static T On<T>(App app, Func<T> f) { return (T)app.Invoke(f); }

        static T Field<T>(App app, string name) { return (T)typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app); }

        /// <summary>
        /// ToList copies the items at call time, so callers read the menu as it was inside On.
        /// </summary>
        static IEnumerable<ToolStripItem> Menu(App app) { return Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().ToList(); }

        /// <summary>
        /// The file is re-read on every call, and null means the key is absent, which is distinct
        /// from an empty value.
        /// </summary>
        static string IniValue(string key) { return Logic.ParseIni(File.ReadAllText(Ini)).TryGetValue(key, out string v) ? v : null; }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
        [DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
    }
}
