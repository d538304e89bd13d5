/*
 * Checks the Japanese dialog texts from SetupTexts. The install body names the installed version
 * only when one is passed. The done body changes with the error code, and any unknown code is
 * shown in parentheses with a line asking to try again. The uninstall body adds a reboot note only
 * when a reboot is pending.
 */
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class SetupTextsTests
    {
        [Fact]
        public void InstallBodyNamesInstalledVersionOnlyWhenThere()
        {
            Assert.DoesNotContain("いま入っている版", SetupTexts.InstallBody(null));
            Assert.Contains("いま入っている版 0.3.2 を、この版 0.3.3 に入れ替えます。", SetupTexts.InstallBody("0.3.2"));
        }

        [Theory]
        [InlineData(null, "入れました（版 0.3.3）。")]
        [InlineData("SERVICE_START", "Windows のサービスを動かせませんでした。")]
        [InlineData("HOST_STUCK", "前の版のアプリが止まりませんでした。")]
        [InlineData("WHATEVER", "（WHATEVER）。\n\nもう一度ためしてください。")]
        public void InstallDoneBodyFitsTheCode(string code, string part)
        {
            Assert.Contains(part, SetupTexts.InstallDoneBody(code));
        }

        [Fact]
        public void UninstallDoneBodyMentionsRebootOnlyWhenPending()
        {
            // With no code and no pending reboot, the text is exactly this one sentence.
            Assert.Equal("PC認証アプリを消しました。", SetupTexts.UninstallDoneBody(null, false));
            Assert.Contains("PCを再起動した時に消えます", SetupTexts.UninstallDoneBody(null, true));
        }
    }
}
