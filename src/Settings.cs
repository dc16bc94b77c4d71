/*
 * Builds a dialog with one block of controls per preset, 138 pixels tall, stacked by a running y.
 * Each control's event handler writes straight into its own preset in work, a list built from
 * ps.Select(p => p.Clone()). The Try button hands the current preset to tryIt at once. Save hands
 * the whole work list to save and closes the dialog. The plus button builds a menu from recent on
 * each click, and each menu item appends an app name to the preset and its text box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace RendaRio
{
    internal class Settings : Form
    {
        public Settings(List<Preset> ps, List<string> recent, Action<Preset> tryIt, Action<List<Preset>> save)
        {
            Text = "ネコマウスの設定"; Font = new Font("Yu Gothic UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            // The handlers edit the elements of work, and save receives work, so the caller gets a
            // list separate from ps.
            var work = ps.Select(p => p.Clone()).ToList();
            int y = 10;
            int[] wheels = { 1, 2, 3, 4, 5, 6, 8, 10, 15, 20, -1 };
            for (int i = 0; i < work.Count; i++)
            {
                // A copy per iteration, so each closure binds its own preset.
                Preset p = work[i];
                // The label shows hotkey number i+1, so row order must match hotkey ids.
                var key = new Label { Text = "Ctrl+Alt+" + (i + 1), Left = 12, Top = y + 4, Width = 74, ForeColor = Color.FromArgb(150, 90, 0) };
                var name = new TextBox { Text = p.Name, Left = 90, Top = y, Width = 190 }; name.TextChanged += (s, e) => p.Name = name.Text;
                var tryB = new Button { Text = "試す", Left = 290, Top = y - 1, Width = 60 }; tryB.Click += (s, e) => tryIt(p);
                var spL = new Label { Left = 12, Top = y + 34, Width = 110, Text = "" };
                // p.Speed must already be in the range 1 to 20, because TrackBar rejects a Value
                // outside Minimum to Maximum.
                var sp = new TrackBar { Minimum = 1, Maximum = 20, Value = p.Speed, Left = 120, Top = y + 28, Width = 230, TickFrequency = 1, SmallChange = 1, LargeChange = 2, AutoSize = false, Height = 30 };
                Action upd = () => spL.Text = "速さ " + sp.Value + "（" + Logic.Ratio(sp.Value) + "）";
                // upd runs once here, so the label is filled before the first change.
                upd(); sp.ValueChanged += (s, e) => { p.Speed = sp.Value; upd(); };
                var ac = new CheckBox { Text = "加速（ポインターの精度を高める）", Left = 12, Top = y + 64, Width = 230, Checked = p.Accel };
                ac.CheckedChanged += (s, e) => p.Accel = ac.Checked;
                var wl = new Label { Text = "スクロール", Left = 245, Top = y + 67, Width = 62 };
                var wh = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 305, Top = y + 63, Width = 85 };
                foreach (int c in wheels) wh.Items.Add(Logic.WheelText(c));
                // For a Wheel of 3, the index is 2; for a Wheel of 7, IndexOf gives -1, so index 0
                // is set first and the next line replaces it.
                wh.SelectedIndex = Math.Max(0, Array.IndexOf(wheels, p.Wheel));
                // An unlisted value is appended as an extra item and selected, at index 11. The
                // handler is attached after this, so neither selection writes back.
                if (Array.IndexOf(wheels, p.Wheel) < 0) { wh.Items.Add(Logic.WheelText(p.Wheel)); wh.SelectedIndex = wh.Items.Count - 1; }
                // Selecting the appended item leaves p.Wheel unchanged, because its index is
                // outside wheels.
                wh.SelectedIndexChanged += (s, e) => { if (wh.SelectedIndex < wheels.Length) p.Wheel = wheels[wh.SelectedIndex]; };

                var al = new Label { Text = "自動で使うアプリ", Left = 12, Top = y + 97, Width = 105 };
                // Apps is reparsed on every edit; menu additions set ap.Text, which runs this
                // handler again.
                var ap = new TextBox { Text = string.Join(", ", p.Apps), Left = 120, Top = y + 94, Width = 230 }; ap.TextChanged += (s, e) => p.Apps = Logic.Apps(ap.Text);
                var add = new Button { Text = "＋", Left = 355, Top = y + 93, Width = 35 };
                new ToolTip().SetToolTip(add, "最近使ったアプリから選ぶ");
                add.Click += (s, e) =>
                {
                    var m = new ContextMenuStrip();
                    // The menu is made on each click, so it is disposed once it closes.
                    m.Closed += (s2, e2) => BeginInvoke((Action)m.Dispose);
                    if (recent.Count == 0) m.Items.Add(new ToolStripMenuItem("（まだありません。使いたいアプリを一度前に出してから）") { Enabled = false });
                    foreach (var r in recent)
                    {
                        // Each item captures its own r, because a foreach variable is fresh for
                        // every pass. A name already in Apps is skipped.
                        m.Items.Add(r, null, (s2, e2) => { if (!p.Apps.Contains(r)) { p.Apps.Add(r); ap.Text = string.Join(", ", p.Apps); } });
                    }
                    m.Show(add, new Point(0, add.Height));
                };

                Controls.AddRange(new Control[] { key, name, tryB, spL, sp, ac, wl, wh, al, ap, add });
                // The separator line goes only between rows, not after the last one.
                if (i < work.Count - 1) Controls.Add(new Label { Left = 12, Top = y + 128, Width = 378, Height = 1, BorderStyle = BorderStyle.Fixed3D });
                y += 138;
            }
            var note = new Label { Text = "Ctrl+Alt+0 で元の設定に。トレイのネコを左クリックでも次へ切り替わります。", Left = 12, Top = y, Width = 380, Height = 36, ForeColor = Color.DimGray };
            var saveB = new Button { Text = "保存", Left = 230, Top = y + 38, Width = 80 }; saveB.Click += (s, e) => { save(work); Close(); };
            var cancel = new Button { Text = "閉じる", Left = 315, Top = y + 38, Width = 75, DialogResult = DialogResult.Cancel };
            cancel.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { note, saveB, cancel });
            // Cancel closes the dialog without calling save; its DialogResult alone closes only a
            // dialog shown modally, and App shows this one with Show.
            AcceptButton = saveB; CancelButton = cancel;
            // The extra 74 pixels below y cover the note and the buttons at y + 38.
            ClientSize = new Size(402, y + 74);
        }
    }
}
