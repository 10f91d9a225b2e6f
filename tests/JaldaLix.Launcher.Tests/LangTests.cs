/*
 * Walks every language Lang lists and checks that each one except English translates, that
 * formatting and unknown sentences behave, and that a saved choice is read back from a folder
 * while an unknown code falls back. Lang keeps the current language as static state, so the
 * finally block restores English for the tests that follow.
 */
using System.IO;
using Xunit;

namespace JaldaLix.Launcher.Tests
{
    public class LangTests
    {
        [Fact]
        public void Every_language_loads_and_the_choice_is_kept()
        {
            var dir = Path.Combine(Path.GetTempPath(), "jaldalix-lang-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                foreach (var (code, _) in Lang.All)
                {
                    Lang.Load(code);
                    Assert.Equal(code, Lang.Code);
                    // Only English returns PLAY unchanged; every other language translates it.
                    Assert.Equal(code != "en", Lang.T("PLAY") != "PLAY");
                }
                Lang.Load("de");
                Assert.Equal("STUFE 2", Lang.F("LEVEL {0}", 2));
                // A sentence with no translation comes back exactly as given.
                Assert.Equal("Not a sentence of the launcher", Lang.T("Not a sentence of the launcher"));

                Lang.Save(dir, "ru");
                Assert.Equal("ru", Lang.Saved(dir));
                Lang.Save(dir, "xx");
                // Saving an unknown code leaves either English or the system's UI language as the
                // saved choice.
                Assert.Contains(Lang.Saved(dir), new[] { "en", System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName });
                // Loading an unknown code falls back to English.
                Lang.Load("xx");
                Assert.Equal("en", Lang.Code);
                Assert.Equal("PLAY", Lang.T("PLAY"));
            }
            finally
            {
                Lang.Load("en");
                Directory.Delete(dir, true);
            }
        }
    }
}
