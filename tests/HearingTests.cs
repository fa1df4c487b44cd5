/*
 * Checks how she reacts to sound. A voice above the threshold draws a warning, and a second loud
 * noise while she is alert brings a charge and a gag that mutes the player; quiet, distant or late
 * noises do not. Shout is 0.25 amplitude held for 0.3 s, logged as 80 dB, and ChargeAndGag chains
 * two shouts three seconds apart, then waits out the gag. Further tests pin her localized name and
 * gag message, locale normalization, the amplitude-to-decibel mapping, and the same outcome
 * through RPCs in multiplayer.
 */
using System.Linq;
using Xunit;

namespace Bibliothecaire.Tests;

public class HearingTests
{
    /// <summary>
    /// The trailing voice 0 ends each shout, so only 0.3 s of loud voice is heard.
    /// </summary>
    static readonly string[] Shout = { "voice 0.25", "wait 0.3", "voice 0" };

    /// <summary>
    /// The second Shout lands 3 s after the first, while she is in Alert, and the final 4 s lets
    /// the charge, the gag and Recover -&gt; Patrol all complete.
    /// </summary>
    static Script ChargeAndGag(params string[] setup) =>
        Script.WithHer(setup).Do(Shout).Do("wait 3").Do(Shout).Do("wait 4");

    [Fact]
    public void ALoudVoiceIsWarnedThenTheAlertEndsWithTheWindow()
    {
        var s = Script.WithHer().Do(Shout);
        Assert.Contains("[Bibliothecaire] Host too loud (80 dB)", s.Log);
        Assert.Contains("[Bibliothecaire] Patrol -> Warn (Host)", s.Log);
        Assert.Contains("[Sound] Chut chut_", s.Log);
        // Warn turns into Alert about 2 s after the shout, and Alert returns to Patrol within a
        // further 8.5 s.
        s.Do("wait 2");
        Assert.Contains("[Bibliothecaire] Warn -> Alert (Host)", s.Log);
        Assert.Equal(BiblioAI.State.Alert, Script.Her.state);
        s.Do("wait 8.5");
        Assert.Contains("[Bibliothecaire] Alert -> Patrol", s.Log);
    }

    /// <summary>
    /// Each row gives commands and the level expected in the log, or null for none. Quiet voices, a
    /// Host moved past HearingRange or SprintRange, and crouched sprinting stay unheard; sprinting,
    /// jumping and holding F9 are each heard at a fixed level.
    /// </summary>
    [Theory]
    [InlineData("voice 0.01", null)]                                           // 52 dB, under the threshold
    [InlineData("move Host 0 -30|voice 0.25", null)]                           // beyond HearingRange
    [InlineData("sprint on", "64 dB")]
    [InlineData("move Host 0 -6|sprint on", null)]                             // beyond SprintRange
    [InlineData("crouch on|sprint on", null)]
    [InlineData("jump", "68 dB")]
    [InlineData("hold F9", "70 dB")]
    public void WhatSheHears(string commands, string heard)
    {
        var s = Script.WithHer();
        // The trailing second gives the noise time to be judged before the log is read.
        s.Do(commands.Split('|')).Do("wait 1");
        if (heard == null) Assert.DoesNotContain("too loud", s.Log);
        else Assert.Contains("[Bibliothecaire] Host too loud (" + heard + ")", s.Log);
    }

    /// <summary>
    /// Shared by the single-player and RPC tests, so both paths must log the same chain, from the
    /// charge through the 40-point hit and the tape to Recover -&gt; Patrol, and leave a mute timer
    /// between 55 and 60 s.
    /// </summary>
    static void AssertChargedAndGagged(Script s)
    {
        Assert.Contains("[Bibliothecaire] Alert -> Charge (Host)", s.Log);
        Assert.Contains("[Sound] ChutAngry chut_angry.wav", s.Log);
        Assert.Contains("[Camera] shake", s.Log);
        Assert.Contains("[Bibliothecaire] Charge -> Gag (Host)", s.Log);
        Assert.Contains("[Game] Host hurt by 40 (health 60)", s.Log);
        Assert.Contains("[Game] Host knocked back", s.Log);
        Assert.Contains("[Sound] Slow Walker Attack Impact", s.Log);
        Assert.Contains("[Sound] Tape tape.wav", s.Log);
        Assert.Contains("[UI] Shhh... gagged: muted for 60 s", s.Log);
        Assert.Contains("[Bibliothecaire] Gagged Host", s.Log);
        Assert.Contains("[Bibliothecaire] Recover -> Patrol", s.Log);
        Assert.InRange(Script.Player("Host").voiceChat.overrideMuteTimer, 55f, 60f);
    }

    [Fact]
    public void LoudAgainInTheWindowIsChargedAndGagged()
    {
        var s = ChargeAndGag();
        AssertChargedAndGagged(s);
        s.Do(Shout);
        Assert.Equal(2, s.Count("too loud"));                                  // a muted player is not heard
    }

    [Fact]
    public void TheWarningWindowHasTwoEdges()
    {
        // A shout 0.7 s after the first is logged again but gives no second Warn and no charge.
        var soon = Script.WithHer().Do(Shout).Do("wait 0.7").Do(Shout).Do("wait 1");
        Assert.Equal(2, soon.Count("too loud"));                               // the same shout
        Assert.DoesNotContain("Charge", soon.Log);
        Assert.Equal(1, soon.Count("-> Warn"));

        // With WarningWindow 3, a shout 4 s later falls outside the window and restarts the
        // warning instead of charging.
        var late = Script.WithHer("config Hearing WarningWindow 3").Do(Shout).Do("wait 4").Do(Shout);
        Assert.DoesNotContain("Charge", late.Log);
        Assert.Equal(2, late.Count("Patrol -> Warn"));                         // a fresh warning

        // A voice held for 1.9 s and then dropped must neither log a 0 dB warning nor bring a
        // charge.
        var hushed = Script.WithHer().Do("voice 0.25", "wait 1.9", "voice 0", "wait 3");
        Assert.DoesNotContain("(0 dB)", hushed.Log);                           // fallen silent within the 2 s
        Assert.DoesNotContain("Charge", hushed.Log);
    }

    [Fact]
    public void ASilentTargetIsForgotten()
    {
        // From 14 units away the charge does not reach the Host. With ForgetTime 2 and three
        // silent seconds she drops him before any gag.
        var s = Script.WithHer("config Hearing ForgetTime 2").Do("move Host 0 -14").Do(Shout).Do("wait 3").Do(Shout).Do("wait 3");
        Assert.Contains("[Bibliothecaire] Alert -> Charge (Host)", s.Log);
        Assert.Contains("[Bibliothecaire] Lost interest in Host", s.Log);
        Assert.DoesNotContain("Gagged", s.Log);
    }

    [Theory]
    [InlineData("locale fr", "Bibliothécaire")]
    [InlineData("locale fr|config Language Language de", "Bibliothekarin")]
    [InlineData("locale zh-TW", "圖書管理員")]
    [InlineData("locale xx", "Librarian")]
    public void HerNameFollowsTheLanguage(string setup, string name)
    {
        // After half a second and a status command, EnemyParent.enemyName must show the language.
        // An explicit Language config outranks the locale, and an unknown locale falls back to
        // Librarian.
        Script.WithHer(setup.Split('|')).Do("wait 0.5", "status");
        Assert.Equal(name, Script.Her.GetComponentInParent<EnemyParent>().enemyName);
    }

    [Fact]
    public void TheGagMessageIsInHerLanguage()
    {
        Assert.Contains("[UI] Chhhut... bâillonné : muet pendant 60 s", ChargeAndGag("locale fr").Log);
    }

    [Fact]
    public void LocaleCodesMapOntoHerLanguages()
    {
        // Traditional-script Chinese regions map to zh-Hant and Latin-American Spanish to es-419.
        // Brazilian Portuguese keeps its region, other regional variants collapse to the base
        // language, and unknown or null codes give en. Both - and _ separators are accepted.
        var cases = new[] { ("zh_TW", "zh-Hant"), ("zh-HK", "zh-Hant"), ("zh-CN", "zh-Hans"), ("es-MX", "es-419"), ("es-ES", "es"),
                            ("pt-PT", "pt"), ("pt_BR", "pt-BR"), ("fr-CA", "fr"), ("xx", "en"), (null, "en") };
        foreach (var (code, lang) in cases) Assert.Equal(lang, Lang.Normalize(code));
    }

    [Fact]
    public void AmplitudeMapsToDecibels()
    {
        // The two points show 20 dB for each tenfold rise in amplitude, and zero amplitude is
        // pinned to exactly 0 dB.
        Assert.Equal(60f, BiblioAI.AmpToDb(0.025f), 3);
        Assert.Equal(80f, BiblioAI.AmpToDb(0.25f), 3);
        Assert.Equal(0f, BiblioAI.AmpToDb(0f));
    }

    [Fact]
    public void InMultiplayerTheSameHappensThroughRpcs()
    {
        // With multiplayer on, state changes go out as BiblioStateRPC, yet every single-player log
        // line must still appear.
        var s = ChargeAndGag("multiplayer");
        Assert.Contains("[Photon] RPC BiblioStateRPC to Others", s.Log);
        Assert.Contains("[Bibliothecaire] Host too loud (80 dB)", s.Log);
        AssertChargedAndGagged(s);
    }
}
