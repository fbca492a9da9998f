/*
 * Looks up user-facing view-model texts by key in the selected language, falls back to English and
 * then to the key itself, and fills {0} placeholders from the arguments. The chosen language is
 * one static field shared by every caller, so a call to SetLanguage changes the texts for all
 * later T calls.
 */
using System.Globalization;

namespace FieldbusAnalyzer.App.Localization;

/// <summary>Texts of the view models in English and German; unknown keys show as themselves.</summary>
public static class Loc
{
    /// <summary>
    /// The outer key is a lowercase language code and the inner dictionary maps text keys to texts.
    /// Because every language is tried before English in T, a key present only under "en" still
    /// shows in English when German is selected.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["en"] = new()
        {
            ["vm_ProRequired"]       = "Pro licence required",
            ["vm_FreeMaxDevicesMsg"] = "The free edition allows {0} device. Enter a Pro licence key in Settings to add more.",
            ["vm_FreeMaxNodesMsg"]   = "The free edition allows {0} node. Enter a Pro licence key in Settings to add more.",
            ["vm_FreeMaxServersMsg"] = "The free edition allows {0} server. Enter a Pro licence key in Settings to add more.",
            ["vm_PcapStatusText"]    = "PCAP export requires a Pro licence",
            ["vm_PcapDialogMsg"]     = "Exporting the tracer to PCAP (Wireshark) is a Pro feature. Enter a Pro licence key in Settings.",
            ["vm_RecordingLimit"]    = "Free edition: recording stopped after {0} entries",
            ["vm_HintTryFC16"]       = " — the device may not support FC06; try FC16 Write Multiple Registers",
            ["vm_HintTryFC15"]       = " — the device may not support FC05; try FC15 Write Multiple Coils",
            ["vm_HintNoWrite"]       = " — the device does not accept writes to this address",
            ["vm_HintBadAddr"]       = " — check the register address (it may be offset by one)",
            ["vm_HintBadVal"]        = " — the value or count is out of the range the device accepts",
            ["vm_HintDevFail"]       = " — the device failed to carry out the request",
        },
        ["de"] = new()
        {
            ["vm_ProRequired"]       = "Pro-Lizenz erforderlich",
            ["vm_FreeMaxDevicesMsg"] = "Die kostenlose Version erlaubt {0} Gerät. Für mehr einen Pro-Lizenzschlüssel in den Einstellungen eingeben.",
            ["vm_FreeMaxNodesMsg"]   = "Die kostenlose Version erlaubt {0} Knoten. Für mehr einen Pro-Lizenzschlüssel in den Einstellungen eingeben.",
            ["vm_FreeMaxServersMsg"] = "Die kostenlose Version erlaubt {0} Server. Für mehr einen Pro-Lizenzschlüssel in den Einstellungen eingeben.",
            ["vm_PcapStatusText"]    = "PCAP-Export erfordert eine Pro-Lizenz",
            ["vm_PcapDialogMsg"]     = "Der Export des Tracers als PCAP (Wireshark) ist eine Pro-Funktion. Bitte einen Pro-Lizenzschlüssel in den Einstellungen eingeben.",
            ["vm_RecordingLimit"]    = "Kostenlose Version: Aufzeichnung nach {0} Einträgen beendet",
            ["vm_HintTryFC16"]       = " — das Gerät unterstützt FC06 evtl. nicht; FC16 Write Multiple Registers versuchen",
            ["vm_HintTryFC15"]       = " — das Gerät unterstützt FC05 evtl. nicht; FC15 Write Multiple Coils versuchen",
            ["vm_HintNoWrite"]       = " — das Gerät nimmt an dieser Adresse keine Schreibzugriffe an",
            ["vm_HintBadAddr"]       = " — Registeradresse prüfen (evtl. um eins versetzt)",
            ["vm_HintBadVal"]        = " — Wert oder Anzahl liegt außerhalb des zulässigen Bereichs",
            ["vm_HintDevFail"]       = " — das Gerät konnte die Anfrage nicht ausführen",
        },
    };

    /// <summary>
    /// This only ever holds a key of Texts, because SetLanguage stores a code only after it is
    /// found there, so the Texts[_language] lookup in T cannot miss.
    /// </summary>
    private static string _language = "en";

    /// <summary>Sets the language by code ("en", "de"); any other code falls back to English.</summary>
    public static void SetLanguage(string? code)
        => _language = code != null && Texts.ContainsKey(code.ToLowerInvariant()) ? code.ToLowerInvariant() : "en";

    /// <summary>
    /// The result comes from the current language first, then from English, and otherwise is the
    /// key itself with the arguments ignored. For example, T("vm_RecordingLimit", 500) in English
    /// gives "Free edition: recording stopped after 500 entries".
    /// </summary>
    public static string T(string key, params object[] args)
    {
        if (!Texts[_language].TryGetValue(key, out var text) && !Texts["en"].TryGetValue(key, out text))
            return key;
        // With no arguments the text is returned unformatted, so a "{0}" in it stays literal.
        // Numbers are formatted with the thread's current culture rather than the selected
        // language, so German texts can show English number formats.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
