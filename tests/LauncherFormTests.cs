/*
 * UI tests that open the launcher with its startup check suppressed and drive it by finding
 * buttons through their visible text.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RenbeZa.Tests
{
    public class LauncherFormTests
    {
        static LauncherForm Open()
        {
            // The constructor loads both embedded images and throws if either is missing.
            var form = new LauncherForm { SuppressStartupCheck = true };
            // Pumps pending messages so the shown form is laid out before the test reads its
            // controls.
            form.Show(); Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Returns null when no top-level button has that text, so NotNull doubles as a check that
        /// the label changed.
        /// </summary>
        static Button ButtonWith(Form form, string text) { return form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text); }

        [Fact]
        public void WindowOpensWithItsImages()
        {
            using (var form = Open())
            {
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void LanguageButtonSwitchesBetweenSpanishAndEnglish()
        {
            using (var form = Open())
            {
                // The window starts in Spanish; this click switches it to English, after which the
                // toggle reads "EN / ES".
                ButtonWith(form, "ES / EN").PerformClick();
                Assert.NotNull(ButtonWith(form, "OFFICIAL SITE"));
                ButtonWith(form, "EN / ES").PerformClick();
                Assert.NotNull(ButtonWith(form, "WEB OFICIAL"));
            }
        }
    }
}
