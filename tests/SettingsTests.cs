/*
 * A Settings dialog is run on the shared Ui thread to check that Save passes an edited list to its
 * callback while the caller's presets stay unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RendaRio.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task SaveHandsBackTheEditedListAndCloseClosesWithNothing()
        {
            await Ui.Start(() =>
            {
                var ps = Logic.Defaults();
                List<Preset> saved = null;
                // As App opens it: shown beside the tray, with the recent apps and the two callbacks.
                var dlg = new Settings(ps, new List<string>(), p => { }, list => saved = list);
                dlg.Show();
                // The first TextBox edits the first preset's name.
                dlg.Controls.OfType<TextBox>().First().Text = "edited";
                Button(dlg, "保存").PerformClick();
                Assert.Equal("edited", saved[0].Name);
                Assert.Equal("ふつう", ps[0].Name);

                saved = null;
                dlg = new Settings(ps, new List<string>(), p => { }, list => saved = list);
                dlg.Show();
                dlg.Controls.OfType<TextBox>().First().Text = "edited";
                // Closing drops the edit and disposes the dialog without calling the save
                // callback.
                Button(dlg, "閉じる").PerformClick();
                Assert.Null(saved);
                Assert.True(dlg.IsDisposed);
            });
        }

        static Button Button(Form f, string text) { return f.Controls.OfType<Button>().First(b => b.Text == text); }
    }
}
