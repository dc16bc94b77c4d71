/*
 * Holds the preset model and the helpers the tray app uses: default presets, a one-line
 * pipe-separated text form per preset, exe-name normalisation and matching, click cycling, display
 * strings, and a flat key=value ini format. Load and Save map presets to the keys p1, p2 and so
 * on; Parse clamps values and falls back to the matching default when a line is malformed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaRio
{
    /// <summary>
    /// プリセット 1 つ分。
    /// </summary>
    public class Preset
    {
        public string Name = "";
        /// <summary>1〜20 (10 で等倍)</summary>
        public int Speed = 10;
        /// <summary>ポインターの精度を高める（加速）</summary>
        public bool Accel = true;
        /// <summary>1 行のスクロール量。-1 は 1 画面ずつ</summary>
        public int Wheel = 3;
        /// <summary>このプリセットに切り替えるアプリ (例 "vivado.exe")</summary>
        public List<string> Apps = new List<string>();

        /// <summary>
        /// Copies the Apps list, so editing the copy leaves the original's list unchanged.
        /// </summary>
        public Preset Clone()
        {
            return new Preset { Name = Name, Speed = Speed, Accel = Accel, Wheel = Wheel, Apps = new List<string>(Apps) };
        }
    }

    public static class Logic
    {
        /// <summary>
        /// The number of presets Load produces and of preset hotkeys App registers.
        /// </summary>
        public const int COUNT = 4;

        // 既定のプリセット
        public static List<Preset> Defaults()
        {
            return new List<Preset>
            {
                new Preset { Name = "ふつう",                 Speed = 10, Accel = true,  Wheel = 3 },
                new Preset { Name = "ゆっくり（細かい作業）", Speed = 5,  Accel = false, Wheel = 2 },
                new Preset { Name = "はやい（大きな画面）",   Speed = 15, Accel = true,  Wheel = 5 },
                new Preset { Name = "ゲーム（加速なし）",     Speed = 10, Accel = false, Wheel = 3 },
            };
        }

        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>プリセットを 1 行にする。名前の | は全角にする</summary>
        public static string Format(Preset p)
        {
            // Example: "ふつう|10|1|3|photoshop.exe;vivado.exe". The name's '|' is replaced so that
            // Parse sees the same fields.
            return (p.Name ?? "").Replace("|", "／") + "|" + p.Speed + "|" + (p.Accel ? 1 : 0) + "|" + p.Wheel + "|" + string.Join(";", p.Apps);
        }

        public static Preset Parse(string s, Preset fallback)
        {
            string[] f = (s ?? "").Split('|');
            int speed, wheel;
            // Fewer than four fields or a non-numeric speed or wheel gives a copy of the fallback.
            if (f.Length < 4 || !int.TryParse(f[1], out speed) || !int.TryParse(f[3], out wheel))
                return fallback.Clone();
            return new Preset
            {
                Name = f[0].Trim() == "" ? fallback.Name : f[0].Trim(),
                Speed = Clamp(speed, 1, 20),
                Accel = f[2].Trim() != "0",
                Wheel = wheel == -1 ? -1 : Clamp(wheel, 1, 30),
                Apps = f.Length > 4 ? Apps(f[4]) : new List<string>()
            };
        }

        // ; , 、 空白 改行で区切る
        public static List<string> Apps(string s)
        {
            // Example: "Photoshop, C:\\Tools\\vivado.exe" gives photoshop.exe and vivado.exe.
            // Entries that normalise to a bare ".exe" are dropped, and duplicates are removed.
            return (s ?? "").Split(new[] { ';', ',', '、', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => NormalizeExe(x)).Where(x => x != ".exe").Distinct().ToList();
        }

        /// <summary>
        /// アプリ名を小文字・パスなし・".exe" 付きに直す
        /// </summary>
        public static string NormalizeExe(string name)
        {
            string s = (name ?? "").Trim().ToLowerInvariant();
            int i = s.LastIndexOfAny(new[] { '\\', '/' });
            if (i >= 0) s = s.Substring(i + 1);
            // "notepad" becomes "notepad.exe".
            return s.EndsWith(".exe") ? s : s + ".exe";
        }

        /// <summary>
        /// 前面のアプリ名から、使うプリセットの番号を決める。-1 は「元の設定」。
        /// 先のプリセットを優先。どれにもなければ手動で選んだ番号
        /// </summary>
        public static int Pick(string exe, List<Preset> ps, int manual)
        {
            // Presets are checked in order, so an exe listed in several presets goes to the
            // earliest one.
            string e = NormalizeExe(exe);
            for (int i = 0; i < ps.Count; i++)
                if (ps[i].Apps.Contains(e)) return i;
            return manual;
        }

        /// <summary>左クリックの巡回: 次のプリセット。最後の次は最初に戻る（プリセットがなければ -1）</summary>
        public static int Next(int cur, int count)
        {
            // With count 4, -1 goes to 0 and 3 wraps to 0; adding count keeps the sum
            // non-negative.
            return count > 0 ? (cur + 1 + count) % count : -1;
        }

        public static string WheelText(int w) { return w == -1 ? "1画面ずつ" : w + "行"; }

        public static string Summary(Preset p)
        {
            return "速さ " + p.Speed + "・" + (p.Accel ? "加速あり" : "加速なし") + "・スクロール " + WheelText(p.Wheel);
        }

        /// <summary>速さの倍率 (参考表示)</summary>
        public static string Ratio(int speed)
        {
            // Indexed by speed; entry 0 is never reached because of the clamp. Speed 10 shows ×1,
            // 15 shows ×2.25, and 2 shows ×0.06.
            double[] r = { 0, 1 / 32.0, 1 / 16.0, 1 / 8.0, 1 / 4.0, 3 / 8.0, 1 / 2.0, 5 / 8.0, 3 / 4.0, 7 / 8.0, 1, 1.25, 1.5, 1.75, 2, 2.25, 2.5, 2.75, 3, 3.25, 3.5 };
            return "×" + r[Clamp(speed, 1, 20)].ToString("0.##");
        }

        public static Dictionary<string, string> ParseIni(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (var line in (text ?? "").Split('\n'))
            {
                int i = line.IndexOf('=');
                // Lines without '=', or starting with it, are skipped. Values may contain '=', a
                // later duplicate key wins, and Trim removes a trailing '\r'.
                if (i <= 0) continue;
                d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        public static string ToIni(Dictionary<string, string> d)
        {
            return string.Join("\r\n", d.Select(kv => kv.Key + "=" + kv.Value));
        }

        public static List<Preset> Load(Dictionary<string, string> ini)
        {
            var d = Defaults();
            var list = new List<Preset>();
            for (int i = 0; i < COUNT; i++)
                list.Add(ini.TryGetValue("p" + (i + 1), out string s) ? Parse(s, d[i]) : d[i]);
            return list;
        }

        public static void Save(Dictionary<string, string> ini, List<Preset> ps)
        {
            // Writes only p1 to pN; keys beyond the list's length are left as they were.
            for (int i = 0; i < ps.Count; i++)
                ini["p" + (i + 1)] = Format(ps[i]);
        }
    }
}
