/*
 * Logic's pure functions are tested without any UI. Preset lines are written by Format and read
 * back by Parse, which falls back to a copy of a given preset and clamps speed and wheel. App
 * names are normalized and de-duplicated, Pick and Next choose presets, and Ratio formats a speed.
 * Ini text is parsed and rebuilt, and Load and Save move presets in and out of the ini dictionary.
 */
using System.Collections.Generic;
using Xunit;

namespace RendaRio.Tests
{
    public class LogicTests
    {
        [Fact]
        public void APresetLineReadsBackAsItWasWritten()
        {
            // The name holds the field separator, so Format turns it into a full-width ／, and the
            // apps are joined with semicolons.
            var p = new Preset { Name = "a|b", Speed = 5, Accel = false, Wheel = 2, Apps = { "x.exe", "y.exe" } };
            Assert.Equal("a／b|5|0|2|x.exe;y.exe", Logic.Format(p));
            var back = Logic.Parse(Logic.Format(p), new Preset());
            Assert.Equal(("a／b", 5, false, 2), (back.Name, back.Speed, back.Accel, back.Wheel));
            Assert.Equal(new[] { "x.exe", "y.exe" }, back.Apps);
        }

        [Fact]
        public void ParseFallsBackOnABrokenLineAndClampsTheNumbers()
        {
            var fallback = new Preset { Name = "fb", Speed = 7, Apps = { "a.exe" } };
            // A short line, a bad speed and a bad wheel each give a copy of the fallback.
            foreach (var line in new[] { "x|5|1", "x|fast|1|3", "x|5|1|many" })
            {
                var got = Logic.Parse(line, fallback);
                // The fallback comes back as a copy, including its Apps list, so editing the
                // result leaves the fallback unchanged.
                Assert.NotSame(fallback, got);
                Assert.NotSame(fallback.Apps, got.Apps);
                Assert.Equal(("fb", 7), (got.Name, got.Speed));
            }
            // A blank name takes the fallback's name, and speed 99 clamps to 20. Wheel 0 becomes
            // 1, and the missing apps field gives an empty list rather than a.exe.
            var blank = Logic.Parse("  |99|yes|0", fallback);
            Assert.Equal(("fb", 20, true, 1), (blank.Name, blank.Speed, blank.Accel, blank.Wheel));
            Assert.Empty(blank.Apps);
            // Speed -3 clamps up to 1, while wheel -1 is kept as is; wheel 31 below clamps to 30.
            Assert.Equal((1, -1), (Logic.Parse("x|-3|0|-1", fallback).Speed, Logic.Parse("x|-3|0|-1", fallback).Wheel));
            Assert.Equal(30, Logic.Parse("x|5|0|31", fallback).Wheel);
        }

        [Fact]
        public void AppListsAreNormalizedAndKeptOnce()
        {
            // Case, directories and a missing .exe are normalized, so the three spellings of foo
            // collapse to one, in first-seen order.
            Assert.Equal(new[] { "foo.exe", "bar.exe" }, Logic.Apps("Foo; foo.exe, C:\\x\\FOO.exe、bar\n .exe"));
            Assert.Equal("vivado.exe", Logic.NormalizeExe(@" C:\Tools\Vivado "));
            Assert.Equal("code.exe", Logic.NormalizeExe("/usr/bin/Code.exe"));
            Assert.Empty(Logic.Apps(null));
        }

        [Fact]
        public void PickTakesTheFirstPresetListingTheAppElseTheManualChoice()
        {
            var ps = Logic.Defaults();
            ps[1].Apps.Add("vivado.exe");
            ps[2].Apps.Add("vivado.exe");
            // Both presets list vivado.exe and path and case are ignored, so the first match,
            // index 1, wins; an unlisted app gets the manual choice 3.
            Assert.Equal(1, Logic.Pick(@"C:\Xilinx\Vivado.EXE", ps, 3));
            Assert.Equal(3, Logic.Pick("notepad", ps, 3));
        }

        [Fact]
        public void NextGoesRoundThePresets()
        {
            // Next(-1, 4) starts at 0, the last index wraps to 0, and an empty list gives -1.
            Assert.Equal(0, Logic.Next(-1, 4));
            Assert.Equal(2, Logic.Next(1, 4));
            Assert.Equal(0, Logic.Next(3, 4));
            Assert.Equal(-1, Logic.Next(0, 0));
        }

        [Fact]
        public void RatioIsReadAtTheClampedSpeed()
        {
            Assert.Equal("×0.38", Logic.Ratio(5));
            Assert.Equal("×1", Logic.Ratio(10));
            // Speeds 0 and 25 are read as the clamped 1 and 20.
            Assert.Equal("×0.03", Logic.Ratio(0));
            Assert.Equal("×3.5", Logic.Ratio(25));
        }

        [Fact]
        public void IniTextReadsBackWhatToIniWrites()
        {
            // Lines with an empty key or no '=' are dropped, keys and values are trimmed, and only
            // the first '=' splits. The later a=2 wins.
            var d = Logic.ParseIni("a=1\r\n=no key\nno equals\n b = x=y \r\na=2");
            Assert.Equal(new Dictionary<string, string> { { "a", "2" }, { "b", "x=y" } }, d);
            Assert.Equal("a=2\r\nb=x=y", Logic.ToIni(d));
            Assert.Equal(d, Logic.ParseIni(Logic.ToIni(d)));
        }

        [Fact]
        public void LoadFillsMissingOrBrokenPresetsWithTheDefaultsAndSaveWritesEveryOne()
        {
            // p1 and p4 are missing and p3 is broken, so Load fills them from the defaults. Save
            // writes all four plus the untouched tell, giving 5 entries.
            var ini = new Dictionary<string, string> { { "p2", "mine|3|0|4|a.exe" }, { "p3", "broken" }, { "tell", "0" } };
            var ps = Logic.Load(ini);
            Assert.Equal(new[] { "ふつう", "mine", "はやい（大きな画面）", "ゲーム（加速なし）" }, ps.ConvertAll(p => p.Name));
            Logic.Save(ini, ps);
            Assert.Equal("mine|3|0|4|a.exe", ini["p2"]);
            Assert.Equal("はやい（大きな画面）|15|1|5|", ini["p3"]);
            Assert.Equal(5, ini.Count);
        }
    }
}
