/*
 * Holds every launcher text in a two-level table, keyed first by two-letter language code and then
 * by text key. Get picks a language table, then a text, then fills its placeholders.
 * DetectDefaultLanguage picks the starting code from the system's UI culture. Both fall back to
 * the same Portuguese table, so FallbackLanguage must stay a key of Texts. Nothing here changes
 * the table after it is built.
 */
using System.Globalization;

namespace CysaFen.Launcher.Services;

/// <summary>
/// Launcher texts in Portuguese, English and Spanish.
/// </summary>
public static class LauncherLocalization
{
    /// <summary>
    /// Get indexes Texts with this value directly, so a value missing from Texts would throw
    /// KeyNotFoundException for every unknown language.
    /// </summary>
    private const string FallbackLanguage = "pt";

    /// <summary>
    /// The dictionaries use the default case-sensitive comparer, so "EN" or "pt-BR" count as
    /// unknown codes and fall back to Portuguese. A key missing from one language's table is not
    /// looked up in another table; Get returns the key text itself. Placeholders such as {0} and
    /// {1} are filled in order from Get's args.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["pt"] = new()
        {
            ["subtitle"] = "Launcher oficial",
            ["news_header"] = "NOTÍCIAS",
            ["servers_header"] = "SERVIDORES",
            ["site"] = "Site",
            ["register"] = "Criar conta",
            ["discord"] = "Discord",
            ["open_folder"] = "Abrir pasta",
            ["repair"] = "Reparar",
            ["minimize_on_launch"] = "Minimizar ao jogar",
            ["status_ready"] = "Pronto para jogar",
            ["news_loading"] = "Carregando notícias...",
            ["news_fallback"] = "Não foi possível carregar as notícias.",
            ["watchdog_active"] = "Watchdog ativo: {0} cliente(s)",
            ["watchdog_idle"] = "Watchdog em espera",
            ["checking"] = "VERIFICANDO...",
            ["retry"] = "TENTAR NOVAMENTE",
            ["play"] = "JOGAR",
            ["play_another"] = "JOGAR OUTRO ({0}/{1})",
            ["max_clients_btn"] = "LIMITE ATINGIDO ({0}/{1})",
            ["online"] = "online",
            ["offline"] = "offline",
            ["close_game_first"] = "Feche o jogo antes de atualizar ou reparar.",
            ["status_manifest"] = "Buscando lista de arquivos...",
            ["status_self_update"] = "Atualizando o launcher para a versão {0}...",
            ["updating"] = "ATUALIZANDO",
            ["status_cleaning"] = "Removendo arquivos não autorizados...",
            ["status_launching"] = "Iniciando o jogo...",
            ["status_verifying"] = "Verificando arquivos...",
            ["status_downloading"] = "Baixando arquivos...",
            ["security_alert_tamper"] = "O arquivo {0} foi alterado. Use Reparar antes de jogar.",
            ["max_clients_reached"] = "Limite de {0} clientes abertos atingido.",
            ["close_confirm_running"] = "{0} cliente(s) do jogo ainda abertos. Fechar o launcher mesmo assim?"
        },
        ["en"] = new()
        {
            ["subtitle"] = "Official launcher",
            ["news_header"] = "NEWS",
            ["servers_header"] = "SERVERS",
            ["site"] = "Website",
            ["register"] = "Register",
            ["discord"] = "Discord",
            ["open_folder"] = "Open folder",
            ["repair"] = "Repair",
            ["minimize_on_launch"] = "Minimize on launch",
            ["status_ready"] = "Ready to play",
            ["news_loading"] = "Loading news...",
            ["news_fallback"] = "The news could not be loaded.",
            ["watchdog_active"] = "Watchdog active: {0} client(s)",
            ["watchdog_idle"] = "Watchdog idle",
            ["checking"] = "CHECKING...",
            ["retry"] = "RETRY",
            ["play"] = "PLAY",
            ["play_another"] = "PLAY ANOTHER ({0}/{1})",
            ["max_clients_btn"] = "LIMIT REACHED ({0}/{1})",
            ["online"] = "online",
            ["offline"] = "offline",
            ["close_game_first"] = "Close the game before updating or repairing.",
            ["status_manifest"] = "Fetching file list...",
            ["status_self_update"] = "Updating the launcher to version {0}...",
            ["updating"] = "UPDATING",
            ["status_cleaning"] = "Removing unauthorized files...",
            ["status_launching"] = "Starting the game...",
            ["status_verifying"] = "Checking files...",
            ["status_downloading"] = "Downloading files...",
            ["security_alert_tamper"] = "The file {0} was modified. Use Repair before playing.",
            ["max_clients_reached"] = "The limit of {0} open clients was reached.",
            ["close_confirm_running"] = "{0} game client(s) still open. Close the launcher anyway?"
        },
        ["es"] = new()
        {
            ["subtitle"] = "Launcher oficial",
            ["news_header"] = "NOTICIAS",
            ["servers_header"] = "SERVIDORES",
            ["site"] = "Sitio",
            ["register"] = "Crear cuenta",
            ["discord"] = "Discord",
            ["open_folder"] = "Abrir carpeta",
            ["repair"] = "Reparar",
            ["minimize_on_launch"] = "Minimizar al jugar",
            ["status_ready"] = "Listo para jugar",
            ["news_loading"] = "Cargando noticias...",
            ["news_fallback"] = "No se pudieron cargar las noticias.",
            ["watchdog_active"] = "Watchdog activo: {0} cliente(s)",
            ["watchdog_idle"] = "Watchdog en espera",
            ["checking"] = "VERIFICANDO...",
            ["retry"] = "REINTENTAR",
            ["play"] = "JUGAR",
            ["play_another"] = "JUGAR OTRO ({0}/{1})",
            ["max_clients_btn"] = "LÍMITE ALCANZADO ({0}/{1})",
            ["online"] = "en línea",
            ["offline"] = "fuera de línea",
            ["close_game_first"] = "Cierra el juego antes de actualizar o reparar.",
            ["status_manifest"] = "Obteniendo lista de archivos...",
            ["status_self_update"] = "Actualizando el launcher a la versión {0}...",
            ["updating"] = "ACTUALIZANDO",
            ["status_cleaning"] = "Eliminando archivos no autorizados...",
            ["status_launching"] = "Iniciando el juego...",
            ["status_verifying"] = "Verificando archivos...",
            ["status_downloading"] = "Descargando archivos...",
            ["security_alert_tamper"] = "El archivo {0} fue modificado. Usa Reparar antes de jugar.",
            ["max_clients_reached"] = "Se alcanzó el límite de {0} clientes abiertos.",
            ["close_confirm_running"] = "{0} cliente(s) del juego siguen abiertos. ¿Cerrar el launcher de todos modos?"
        }
    };

    /// <summary>
    /// An unknown language falls back to Portuguese, the config's default; an unknown key comes
    /// back as the key itself. The args fill the text's {0}-style placeholders.
    /// </summary>
    public static string Get(string lang, string key, params object[] args)
    {
        // Example: Get("fr", "play_another", 1, 3) finds no "fr" table, takes the Portuguese one
        // and returns "JOGAR OUTRO (1/3)".
        var table = Texts.TryGetValue(lang, out var found) ? found : Texts[FallbackLanguage];
        // Example: Get("en", "unknown_key") returns "unknown_key", so a mistyped key shows up on
        // screen instead of failing.
        var text = table.TryGetValue(key, out var value) ? value : key;
        // With no args the text comes back raw, placeholders included: Get("en",
        // "watchdog_active") gives "Watchdog active: {0} client(s)". string.Format uses the
        // current culture. It throws FormatException when a text has a placeholder beyond the args
        // given, such as {1} with only one argument. Extra args are ignored.
        return args.Length > 0 ? string.Format(text, args) : text;
    }

    /// <summary>
    /// The system's UI language when the launcher has its texts, otherwise Portuguese.
    /// </summary>
    public static string DetectDefaultLanguage()
    {
        // Only the language part of the culture is used: "pt-BR" and "pt-PT" both give "pt", and
        // "es-MX" gives "es".
        var systemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // A language with no table, such as "de" from a German system, gives "pt" rather than
        // English. The invariant culture's "iv" also gives "pt".
        return Texts.ContainsKey(systemLanguage) ? systemLanguage : FallbackLanguage;
    }
}
