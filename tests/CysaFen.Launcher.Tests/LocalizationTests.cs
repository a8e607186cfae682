/*
 * Checks LauncherLocalization.Get for every key in three languages. Each text must differ from its
 * key, keep no unfilled brace and contain every argument passed. A language outside the list must
 * give the Portuguese text, and English must really differ from Portuguese.
 */
using CysaFen.Launcher.Services;

namespace CysaFen.Launcher.Tests;

public sealed class LocalizationTests
{
    // Every key MainWindow and PatcherService pass, with the arguments they pass.
    private static readonly (string Key, object[] Args)[] Keys =
    [
        ("subtitle", []), ("news_header", []), ("servers_header", []), ("site", []), ("register", []),
        ("discord", []), ("open_folder", []), ("repair", []), ("minimize_on_launch", []), ("status_ready", []),
        ("news_loading", []), ("news_fallback", []), ("watchdog_active", [2]), ("watchdog_idle", []),
        ("checking", []), ("retry", []), ("play", []), ("play_another", [2, 10]), ("max_clients_btn", [10, 10]),
        ("online", []), ("offline", []), ("close_game_first", []), ("status_manifest", []),
        ("status_self_update", ["1.0.3"]), ("updating", []), ("status_cleaning", []), ("status_launching", []),
        ("status_verifying", []), ("status_downloading", []), ("security_alert_tamper", ["EQArena.exe"]),
        ("max_clients_reached", [10]), ("close_confirm_running", [2])
    ];

    [Fact]
    public void Every_key_has_a_filled_text_in_each_language_and_unknown_languages_get_portuguese()
    {
        foreach (var lang in new[] { "pt", "en", "es" })
        {
            foreach (var (key, args) in Keys)
            {
                var text = LauncherLocalization.Get(lang, key, args);
                // A missing text comes back as its key; only these words read the same as theirs.
                var sameAsKey = key is "online" or "offline" or "discord" && text.Equals(key, StringComparison.OrdinalIgnoreCase);
                // A leftover '{' means a placeholder went unfilled; for example, "play_another"
                // with 2 and 10 must show both numbers, not "{0}".
                Assert.False((text == key && !sameAsKey) || text.Contains('{'), $"{lang}/{key}: {text}");
                foreach (var arg in args)
                    Assert.Contains(arg.ToString()!, text);
            }
        }

        // "de" has no texts of its own, so with the same arguments it must read exactly like "pt".
        Assert.Equal(LauncherLocalization.Get("pt", "play_another", 3, 10), LauncherLocalization.Get("de", "play_another", 3, 10));
        // Without this, a Get that ignored the language and always gave Portuguese would pass
        // every check above.
        Assert.NotEqual(LauncherLocalization.Get("pt", "news_fallback"), LauncherLocalization.Get("en", "news_fallback"));
    }
}
