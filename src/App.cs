/*
 * Runs a hidden tray application that switches the system pointer speed, acceleration flag and
 * wheel scroll amount between presets kept in an ini file under local app data. A preset can be
 * chosen with a Ctrl+Alt hotkey, a tray click or the menu, or picked automatically when the
 * foreground process appears in a preset's app list; these paths go through Choose or OnForeground
 * into Apply and then Put. When a preset is first written, the values captured at start are stored
 * with a dirty flag, so Restore can write them back on exit, crash or logoff, and the next start
 * can reuse them if they were never restored. Mouse-related WM_SETTINGCHANGE notices are debounced
 * and handled by OnChanged. Main also provides self-test, screenshot and memory-measure modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace RendaRio
{
    /// <summary>
    /// ネコマウス。ポインターの速さをプリセットで切り替えるだけの小さなツール。
    /// 右クリックで アプリごとに変える / 知らせる / 起動時 / 終了
    /// </summary>
    internal class App : Form
    {
        /// <summary>
        /// Folder that holds the ini file; Set creates it before every write.
        /// </summary>
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools");
        static readonly string IniPath = Path.Combine(Dir, "mouse-speed.ini");

        readonly NotifyIcon tray = new NotifyIcon();
        readonly Badge badge = new Badge();
        readonly System.Windows.Forms.Timer hide = new System.Windows.Forms.Timer { Interval = 1200 };
        /// <summary>
        /// Whole ini contents as key/value pairs. Every Set rewrites the entire file from this
        /// dictionary, so keys changed directly, as Logic.Save does, reach disk on the next Set.
        /// </summary>
        Dictionary<string, string> ini = new Dictionary<string, string>();
        /// <summary>
        /// After Logic.Load this holds Logic.COUNT presets; index i is reached with Ctrl+Alt+(i+1).
        /// </summary>
        List<Preset> ps;
        int cur = -1;                 // -1 は元の設定
        int manual = -1;              // 手動で選んだ番号。アプリの欄にないアプリに移った時はこれに戻る
        /// <summary>
        /// Five values in Read order; index 0 is used as the speed, 3 as the acceleration flag and
        /// 4 as the wheel amount by Orig and ToState.
        /// </summary>
        int[] orig;                   // 元の設定（NativeMethods.Read の値）
        /// <summary>
        /// Most recently focused exe names, newest first, capped at 12 by OnForeground and passed
        /// to the settings window.
        /// </summary>
        readonly List<string> recent = new List<string>();
        readonly string self = Process.GetCurrentProcess().ProcessName.ToLowerInvariant() + ".exe";
        NativeMethods.WinEventProc fgProc;
        bool writing;                 // 自分の書き込みを差分だと思わないように
        bool ready;
        /// <summary>
        /// Time of the last Put; OnChanged ignores change notices that arrive within 300 ms of it.
        /// </summary>
        DateTime wrote = DateTime.MinValue;
        readonly System.Windows.Forms.Timer recheck = new System.Windows.Forms.Timer { Interval = 400 };
        public static bool TestMode;  // --measure の時
        /// <summary>
        /// A missing key reads as "", so checks written as != "0" treat an unset flag as on, and
        /// checks written as == "1" treat it as off.
        /// </summary>
        string Get(string k) { return ini.TryGetValue(k, out string v) ? v : ""; }
        /// <summary>
        /// Write errors are swallowed; the in-memory value still changes, so the session acts on it
        /// even if the file was not saved.
        /// </summary>
        void Set(string k, string v) { ini[k] = v; try { Directory.CreateDirectory(Dir); File.WriteAllText(IniPath, Logic.ToIni(ini)); } catch { } }

        public App()
        {
            // プロセスに一つだけ（Main のミューテックスで確かめている）
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Opacity = 0; // 見せない
            Text = "ネコマウス";
            // A missing or unreadable ini leaves the dictionary empty, so Load returns the default
            // presets.
            try { ini = Logic.ParseIni(File.ReadAllText(IniPath)); } catch { }
            ps = Logic.Load(ini);
            // 前回戻さずに終わった時は、その時にしまった元の設定を使う
            int[] keep = Get("orig").Split(',').Select(s => int.TryParse(s, out int p) ? p : int.MinValue).ToArray();
            // The stored set is used only when dirty is "1" and it has exactly five parsable
            // numbers, for example "10,6,10,1,3"; otherwise the live system values are taken as
            // the originals.
            orig = Get("dirty") == "1" && keep.Length == 5 && keep.All(v => v != int.MinValue) ? keep : NativeMethods.Read();
            // ShowBadge restarts this timer, so the badge disappears 1200 ms after the last
            // switch.
            hide.Tick += (s, e) => { hide.Stop(); badge.Hide(); };
            // 設定の変更通知が続けて来ても一度だけ読み直す
            recheck.Tick += (s, e) => { recheck.Stop(); OnChanged(); };
            // 終わる時・落ちた時・ログオフの時に元の設定に戻す
            Application.ApplicationExit += (s, e) => Restore();
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Restore();
            SystemEvents.SessionEnding += (s, e) => Restore();
        }

        /// <summary>
        /// Rebuilds the whole menu from current state; it is called after every change to cur, the
        /// flags, the presets or the startup shortcut, so the check marks stay in step.
        /// </summary>
        void ShowMenu()
        {
            var m = new ContextMenuStrip();
            for (int i = 0; i < ps.Count; i++)
            {
                int k = i; // クロージャ
                // The label i+1 matches the hotkey id i+1, which WndProc maps back to preset i.
                m.Items.Add(new ToolStripMenuItem(ps[i].Name, null, (s, e) => Choose(k)) { Checked = cur == i, ShortcutKeyDisplayString = "Ctrl+Alt+" + (i + 1), ToolTipText = Logic.Summary(ps[i]) });
            }
            m.Items.Add(new ToolStripMenuItem("元の設定に戻す", null, (s, e) => Choose(-1)) { Checked = cur == -1, ShortcutKeyDisplayString = "Ctrl+Alt+0", ToolTipText = Logic.Summary(Orig()) });
            m.Items.Add(new ToolStripSeparator());
            var auto = new ToolStripMenuItem("アプリごとに自動で切り替える") { Checked = Get("auto") != "0" };
            // The click does not toggle Checked by itself, so the handler stores the opposite of
            // the shown state and then rebuilds the menu to show the new value.
            auto.Click += (s, e) => { Set("auto", auto.Checked ? "0" : "1"); ShowMenu(); };
            var tell = new ToolStripMenuItem("切り替えた時に知らせる") { Checked = Get("tell") != "0" };
            tell.Click += (s, e) => { Set("tell", tell.Checked ? "0" : "1"); ShowMenu(); };
            var start = new ToolStripMenuItem("Windows の起動時に動かす") { Checked = File.Exists(StartupLnk()) };
            start.Click += (s, e) => SetStartup(!start.Checked);
            var keep = new ToolStripMenuItem("勝手に変わったら戻す（ドライバー・更新対策）") { Checked = Get("keep") == "1" };
            keep.Click += (s, e) => { Set("keep", keep.Checked ? "0" : "1"); ShowMenu(); };
            m.Items.AddRange(new ToolStripItem[] { auto, tell, keep,
                new ToolStripMenuItem("設定（プリセット・アプリ）…", null, (s, e) => OpenSettings()),
                new ToolStripSeparator(), start,
                new ToolStripMenuItem("終わる（元の設定に戻す）", null, (s, e) => { tray.Visible = false; Application.Exit(); }) });
            // hkfail holds the hotkeys that failed to register, joined with '・'; it is empty when
            // all of them succeeded.
            if (Get("hkfail") != "")
                m.Items.Insert(0, new ToolStripMenuItem("※ " + Get("hkfail") + " はほかのアプリが使用中") { Enabled = false });
            tray.ContextMenuStrip = m;
        }

        Preset Orig()
        {
            // A display-only preset built from the originals, with an empty app list.
            return new Preset { Name = "元の設定", Speed = orig[0], Accel = orig[3] != 0, Wheel = orig[4] };
        }

        /// <summary>プリセットから書く値を 1 組にする（2・3 番目の値は元の設定のまま）</summary>
        int[] ToState(Preset p)
        {
            // The middle values read as 0 are replaced with 6 and 10. Example: orig 10,0,0,1,3
            // with preset speed 5, no acceleration and wheel 2 gives 5,6,10,0,2.
            return new[] { p.Speed, orig[1] == 0 ? 6 : orig[1], orig[2] == 0 ? 10 : orig[2], p.Accel ? 1 : 0, p.Wheel };
        }

        /// <summary>
        /// A null preset writes the originals back. With tell set to false, no badge is shown.
        /// </summary>
        void Apply(Preset p, bool tell = true)
        {
            Put(p == null ? orig : ToState(p));
            // The dirty flag stays "1" until Restore clears it, so the originals are stored only
            // on the first preset write and are not replaced by later writes.
            if (p != null && Get("dirty") != "1")
            { // 終わる時に戻せるよう元の設定をしまう
                Set("orig", string.Join(",", orig));
                Set("dirty", "1");
            }
            string name = p == null ? "元の設定" : p.Name;
            tray.Text = Trunc("ネコマウス（" + name + "）");
            // The badge shows the name and the first part of Summary before '・', for example
            // "ふつう（速さ 10）".
            if (tell && Get("tell") != "0") ShowBadge(name + "（" + Logic.Summary(p ?? Orig()).Split('・')[0] + "）");
        }

        /// <summary>
        /// Keeps the tray text within 63 characters, the limit NotifyIcon.Text accepts.
        /// </summary>
        static string Trunc(string s) { return s.Length <= 63 ? s : s.Substring(0, 62) + "…"; }

        /// <summary>
        /// manual is set together with cur, so automatic switching falls back to this choice in
        /// apps that no preset lists.
        /// </summary>
        void Choose(int i)
        {
            manual = i; cur = i;
            Apply(i < 0 ? null : ps[i]);
            ShowMenu();
        }

        /// <summary>
        /// 終わる時に元の設定へ。終わり方を外側から引っ張られても同じように戻す（ApplicationExit の所）。
        /// 戻した印をしまってから終わる
        /// </summary>
        void Restore()
        {
            try
            {
                // Writes only while dirty, so when exit, crash and logoff handlers all fire, only
                // the first one writes. Errors are swallowed because this runs during shutdown.
                if (orig != null && Get("dirty") == "1")
                {
                    Put(orig);
                    Set("dirty", "0");
                }
            }
            catch { }
        }

        /// <summary>切り替えた時にポインターのそばに知らせる</summary>
        void ShowBadge(string t)
        {
            badge.Message = t;
            // The width is the measured text plus 28 px of padding.
            int w; using (var g = CreateGraphics()) using (var f = new Font("Yu Gothic UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel))
                w = (int)g.MeasureString(t, f).Width + 28;
            Point p = Cursor.Position;
            Rectangle wa = Screen.FromPoint(p).WorkingArea;
            // Example: cursor at x 1900 on a work area 1920 wide with w 128 gives min(1916, 1792)
            // = 1792, so the badge stays on screen; the Max below keeps it from leaving on the
            // left.
            int x = Math.Min(p.X + 16, wa.Right - w), y = Math.Min(p.Y + 18, wa.Bottom - 34);
            badge.Bounds = new Rectangle(Math.Max(wa.Left, x), y, w, 34);
            if (!badge.Visible) badge.Show();
            badge.Invalidate();
            // Stop then Start resets the countdown, so each new message gets the full 1200 ms.
            hide.Stop(); hide.Start();
        }

        /// <summary>
        /// 前面が変わった時にプリセットを決める。自分・エクスプローラーのタスクバー操作は前の状態を保つ
        /// </summary>
        void OnForeground(IntPtr hwnd)
        {
            string exe;
            try
            {
                // If the process has exited or cannot be opened, the change is ignored.
                uint pid; NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
                using (var p = Process.GetProcessById((int)pid)) exe = p.ProcessName.ToLowerInvariant() + ".exe";
            }
            catch { return; }
            // Our own windows and explorer, which holds the taskbar and the tray, are ignored, so
            // tray clicks do not change the preset.
            if (exe == self || exe == "explorer.exe") return;
            // Moves the exe to the front without duplicating it.
            recent.Remove(exe); recent.Insert(0, exe);   // 設定画面の「いま開いているアプリ」
            if (recent.Count > 12) recent.RemoveAt(12);
            if (Get("auto") == "0") return;              // 自動で変えない時は最後に触ったプリセットをそのまま

            // Returns the first preset that lists the exe; otherwise it returns manual, and -1
            // means the originals.
            int i = Logic.Pick(exe, ps, manual);
            if (i == cur) return;       // 変わらない時は書かない（他ツールと張り合わない）
            cur = i;
            Apply(i < 0 ? null : ps[i]);
            ShowMenu();
        }

        void OpenSettings()
        {
            // 開いていれば前に出すだけ
            foreach (Form x in Application.OpenForms) if (x is Settings s) { s.Activate(); return; }
            // The first callback previews a preset (with badge). The second receives the edited
            // list when it is saved.
            var dlg = new Settings(ps, recent, p => Apply(p), list =>
            {
                ps = list;
                Logic.Save(ini, ps);
                // Logic.Save only updates the dictionary; this Set triggers the file write that
                // carries every p key.
                Set("p1", ini["p1"]); // ファイルに書く
                // Reapplies the current preset silently, so edited values take effect without a
                // badge.
                if (cur >= 0) Apply(ps[cur], false);
                ShowMenu();
            });
            dlg.Show();
        }

        /// <summary>書き込みと、自分が書いた値を差分にしない</summary>
        void Put(int[] st)
        {
            // writing covers notices sent while Write is running; wrote covers ones that arrive
            // shortly after it.
            writing = true;
            try { NativeMethods.Write(st); }
            finally { writing = false; wrote = DateTime.Now; }
        }

        /// <summary>
        /// 設定が外から変わった時に読み直す。「勝手に変わったら戻す」ならプリセットを書き直す
        /// </summary>
        void OnChanged()
        {
            if (writing || (DateTime.Now - wrote).TotalMilliseconds < 300) return;
            int[] s = NativeMethods.Read();
            if (cur < 0)
            {
                // 元の設定にいる時は、変わった値を新しい元の設定にする
                orig = s;
                if (Get("dirty") == "1") Set("orig", string.Join(",", orig));
                return;
            }
            // Rewrites only when keep is on and all five read values differ from what the preset
            // would write.
            if (Get("keep") == "1" && !s.SequenceEqual(ToState(ps[cur])))
                Apply(ps[cur]);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0312) // WM_HOTKEY はウィンドウプロシージャで受ける
            { int id = (int)m.WParam; Choose(id == 0 ? -1 : id - 1); return; }
            // WM_SETTINGCHANGE: マウス・スクロールの設定が変わったら少し待って読み直す
            if (m.Msg == 0x1a && !TestMode)
            {
                int i = m.WParam.ToInt32();
                // Only these wParam values restart the 400 ms recheck timer, so a burst of notices
                // gives one OnChanged.
                if (i == 0x71 || i == 4 || i == 0x69 || i == 0x57)
                { recheck.Stop(); recheck.Start(); }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Keeps the form hidden whenever it is shown, but creates the handle that hotkeys and
        /// WndProc need. ready limits the rest to the first call, and in TestMode it stops here.
        /// </summary>
        protected override void SetVisibleCore(bool v) { base.SetVisibleCore(false); if (!IsHandleCreated) CreateHandle(); if (ready) return; ready = true; if (TestMode) return;
            var missed = new List<string>();
            // Registers ids 0 to COUNT, five in all, each on key code 0x30+i, and reports failures
            // as Ctrl+Alt+i.
            for (int i = 0; i <= Logic.COUNT; i++)
                if (!NativeMethods.RegisterHotKey(Handle, i, 0x4003, (uint)(0x30 + i)))
                    missed.Add("Ctrl+Alt+" + i);
            // Stored even when empty, which clears a failure from an earlier run.
            Set("hkfail", string.Join("・", missed));
            tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.Text = "ネコマウス（元の設定）";
            tray.Visible = true;
            // A left click cycles through the presets with Logic.Next; from the originals (-1) it
            // moves to the first preset.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Choose(Logic.Next(cur, ps.Count)); };
            tray.DoubleClick += (s, e) => OpenSettings();
            ShowMenu();
            // Kept in a field so the delegate stays reachable while native code may still call it;
            // each foreground event goes to OnForeground.
            fgProc = (h, ev, hwnd, o, c, th, t) => OnForeground(hwnd);
            NativeMethods.SetWinEventHook(0x0003, 0x0003, IntPtr.Zero, fgProc, 0, 0, 0);
            // The seen flag limits the help balloon to the first run.
            if (Get("seen") != "1")
            { Set("seen", "1"); tray.ShowBalloonTip(6000, "ネコマウス", "Ctrl+Alt+1〜4 で速さを切り替え、Ctrl+Alt+0 で元に戻ります。トレイのネコを左クリックでも切り替わります。", ToolTipIcon.Info); }
            // 起動直後の使用メモリを減らす
            BeginInvoke(new Action(() => { try { GC.Collect(); NativeMethods.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { } }));
        }


        static string StartupLnk() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ネコマウス.lnk"); }
        void SetStartup(bool on)
        {
            try
            {
                // Deleting a shortcut that does not exist does not throw.
                if (!on) File.Delete(StartupLnk());
                else
                {
                    // Creates the shortcut through the WScript.Shell COM object by late binding.
                    // Any failure is swallowed, and the menu is rebuilt to show whether the file
                    // exists.
                    Type sh = Type.GetTypeFromProgID("WScript.Shell");
                    object o = Activator.CreateInstance(sh);
                    object lnk = sh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, o, new object[] { StartupLnk() });
                    lnk.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { Application.ExecutablePath });
                    lnk.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                }
            }
            catch { }
            ShowMenu();
        }

        /// <summary>
        /// Writes a set where each value differs from the current one (speed 7 becomes 8, otherwise
        /// 7), reads it back, then restores. It returns 0 only if both the read-back and the
        /// restore match.
        /// </summary>
        static int SelfTest()
        {
            int[] orig = NativeMethods.Read();
            int[] want = { orig[0] == 7 ? 8 : 7, orig[1] == 0 ? 6 : orig[1], orig[2] == 0 ? 10 : orig[2], orig[3] == 0 ? 1 : 0, orig[4] == 4 ? 5 : 4 };
            int[] got;
            try { NativeMethods.Write(want); got = NativeMethods.Read(); }
            finally { NativeMethods.Write(orig); }
            int[] back = NativeMethods.Read();
            bool ok = got.SequenceEqual(want) && back.SequenceEqual(orig);
            Console.WriteLine((ok ? "OK" : "NG") + " selftest want=" + string.Join(",", want) + " got=" + string.Join(",", got) + " restored=" + back.SequenceEqual(orig));
            return ok ? 0 : 1;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // モニターごとの DPI に合わせる
            try { NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            // Runs before the mutex, so it works while another instance is running.
            if (args.Contains("--selftest")) return SelfTest();
            if (args.Length == 2 && args[0] == "--sample")  // 設定画面の画像を書き出す
            {
                var ps0 = Logic.Defaults();
                var sample = new List<string> { "photoshop.exe" };
                var st = new Settings(ps0, sample, p => { }, list => { });
                st.StartPosition = FormStartPosition.Manual; st.Location = new Point(-5000, -5000); st.ShowInTaskbar = false;
                // Once shown off screen, the window is drawn into a bitmap saved at args[1], and
                // closing it ends Run.
                st.Shown += (s, e) => { Application.DoEvents(); var bmp = new Bitmap(st.Width, st.Height); st.DrawToBitmap(bmp, new Rectangle(0, 0, st.Width, st.Height)); bmp.Save(args[1]); st.Close(); };
                Application.Run(st);
                return 0;
            }
            if (args.Contains("--measure"))
            {
                TestMode = true;
                var sw = Stopwatch.StartNew();
                var app = new App();
                var t = new System.Windows.Forms.Timer { Interval = 2000 };
                // After 2 s, trims the working set, waits, then prints the working and private
                // memory in MB and exits.
                t.Tick += (s, e) => { t.Stop(); GC.Collect(); NativeMethods.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); Thread.Sleep(300); var p = Process.GetCurrentProcess(); p.Refresh(); Console.WriteLine("mem_mb=" + (p.WorkingSet64 / 1048576.0).ToString("0.0") + " private_mb=" + (p.PrivateMemorySize64 / 1048576.0).ToString("0.0")); Application.Exit(); };
                app.HandleCreated += (s, e) => Console.WriteLine("ready_ms=" + sw.ElapsedMilliseconds);
                t.Start();
                // App stays hidden and never loads: as the main form of the loop it would keep Mono's
                // timers from ticking, so it is shown and the loop runs without a main form.
                app.Show(); Application.Run();
                return 0;
            }
            bool first;
            // A named mutex; first is false when another instance already owns it.
            using (var mtx = new Mutex(true, "RendaRioSpeed", out first))
            {
                if (!first)
                {
                    MessageBox.Show("ネコマウス はもう動いています（タスクトレイのネコ）", "ネコマウス");
                    return 0;
                }
                new App().Show(); Application.Run();
            }
            return 0;
        }
    }
}
