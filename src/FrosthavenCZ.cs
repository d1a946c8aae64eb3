/*
 * Loads key-to-Czech pairs from a CSV and writes them over one configured game language's column
 * in every I2 language source, so picking that language in game shows Czech. Awake reads the
 * config, loads the CSV, installs Harmony postfixes and starts a coroutine that retries until some
 * term is written. The postfixes write the text again after a language switch, a dictionary
 * rebuild or a language load, because any of these can bring back the original strings. The reload
 * key reloads the CSV and applies it again. Optionally, a prefix on the lookup methods collects
 * requested keys that have no translation, and Update writes them to a text file at most every 15
 * seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using I2.Loc;
using UnityEngine;

namespace FrosthavenCZ
{
    [BepInPlugin("cz.modder.frosthaven.cestina", "Frosthaven CZ", "0.3.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. The static patch methods reach the plugin through it and do nothing while
        /// it is null.
        /// </summary>
        internal static Plugin Instance;
        private ConfigEntry<string> cfgTargetLanguage;
        private ConfigEntry<string> cfgCsvPath;
        private ConfigEntry<KeyCode> cfgReloadKey;
        private ConfigEntry<bool> cfgLogMissing;
        /// <summary>
        /// Keys gathered by NoteRequested during this session. The set is never cleared, and
        /// SaveMissing merges it with the file.
        /// </summary>
        internal readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// Marks keys added since the last save. nextMissingSave starts at 0, so the first key is
        /// written on the next frame.
        /// </summary>
        private bool missingDirty;
        private float nextMissingSave;

        private void Awake()
        {
            Instance = this;
            cfgTargetLanguage = Config.Bind("General", "TargetLanguage", "German",
                "Jazyk ve hre, misto ktereho se zobrazi cestina (English, German, French, Italian, Spanish, " +
                "...). Ve hre pak vyber tento jazyk.");
            cfgCsvPath = Config.Bind("General", "CsvPath", "cestina.csv",
                "CSV s prekladem (sloupce: key,...,CZ - pouzije se sloupec 'CZ'). Relativni cesta = vuci " +
                "slozce pluginu.");
            cfgReloadKey = Config.Bind("Dev", "ReloadKey", KeyCode.F9,
                "Klavesa pro znovunacteni CSV za behu hry (pro testovani prekladu).");
            cfgLogMissing = Config.Bind("Dev", "LogMissing", true,
                "Zapisovat do chybejici.txt klice textu, ktere hra zobrazila bez ceskeho prekladu.");

            // The dictionary is filled before patching, so postfixes that fire right away already
            // find translations.
            LoadCsv();
            var harmony = new Harmony("cz.modder.frosthaven.cestina");
            harmony.PatchAll(typeof(Patches));
            // MissingPatch is patched on its own inside a try, so a failure there only turns off
            // missing-key logging and leaves the translation patches in place.
            if (cfgLogMissing.Value)
            {
                try
                {
                    harmony.PatchAll(typeof(MissingPatch));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Log chybejicich textu se nepodarilo zapnout: " + ex.Message);
                }
            }
            StartCoroutine(ApplyWhenReady());
        }

        private void Update()
        {
            if (Input.GetKeyDown(cfgReloadKey.Value))
            {
                // Order matters: rebuild the dictionary, write it into the sources, then force
                // visible texts to refresh. Keys removed from the CSV keep the Czech text already
                // written into the sources.
                LoadCsv();
                int n = ApplyAll();
                LocalizationManager.LocalizeAll(true);
                Logger.LogInfo("Reload: aplikovano " + n + " textu");
            }
            // Unscaled time keeps saving working while the game's time scale is zero.
            if (missingDirty && Time.unscaledTime >= nextMissingSave)
                SaveMissing();
        }

        /// <summary>Zaznamena klic, ktery hra zadala k prekladu za aktualniho jazyka (dedupe).</summary>
        internal void NoteRequested(string term)
        {
            if (string.IsNullOrEmpty(term) || term.IndexOf('$') >= 0)
                return;                 // neprelozeny "$Param" v terminu = jen nahrazovaci schema, ne text
            if (translations.ContainsKey(term))
                return;                 // uz prelozeno nasi CSV
            if (knownLoose.Contains(term.ToLowerInvariant()))
                return;                 // existuje u nas v jinem tvaru/puds (melee vs method melee)
            if (LocalizationManager.CurrentLanguage != cfgTargetLanguage.Value)
                return;                 // dotazy behem prekladani do jinych jazyku
            // HashSet.Add returns false for a duplicate, so only the first request for a key marks
            // the set dirty.
            if (missing.Add(term))
                missingDirty = true;
        }

        private void SaveMissing()
        {
            // Both flags are reset before the write. After a failed write, nothing is retried
            // until a new key arrives, and then no sooner than 15 seconds later.
            missingDirty = false;
            nextMissingSave = Time.unscaledTime + 15f;
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(Info.Location), "chybejici.txt");
                // The union keeps entries from earlier sessions even if they have since been
                // translated. Ordinal sorting gives a stable file order.
                var all = new HashSet<string>(missing);
                if (File.Exists(path))                      // jen pridavame, nic nemazeme
                    foreach (var l in File.ReadAllLines(path, Encoding.UTF8))
                        if (l.Length > 0)
                            all.Add(l);
                var lines = all.ToList();
                lines.Sort(StringComparer.Ordinal);
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("chybejici.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Final flush on quit, which skips the 15-second wait.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (missingDirty)
                SaveMissing();
        }

        /// <summary>
        /// A relative setting such as "cestina.csv" is resolved against the folder holding the
        /// plugin DLL.
        /// </summary>
        private string ResolveCsvPath()
        {
            string p = cfgCsvPath.Value;
            if (!Path.IsPathRooted(p))
                p = Path.Combine(Path.GetDirectoryName(Info.Location), p);
            return p;
        }

        private Dictionary<string, string> translations = new Dictionary<string, string>();
        private HashSet<string> knownLoose = new HashSet<string>();   // dolni + holy nazev kazdeho klice v CSV

        private void LoadCsv()
        {
            // Both collections are emptied first, so a missing or malformed file leaves no
            // translations at all.
            translations.Clear();
            knownLoose.Clear();
            string path = ResolveCsvPath();
            if (!File.Exists(path))
            {
                Logger.LogWarning("CSV nenalezeno: " + path);
                return;
            }
            var rows = Csv.Parse(File.ReadAllText(path, Encoding.UTF8));
            if (rows.Count == 0)
                return;
            var header = rows[0];
            // Headers are trimmed and compared without case, and the first matching column wins.
            // Key cells themselves are used untrimmed.
            int iKey = header.FindIndex(h => h.Trim().ToLowerInvariant() == "key");
            int iCz = header.FindIndex(h => h.Trim().ToUpperInvariant() == "CZ");
            if (iKey < 0 || iCz < 0)
            {
                Logger.LogError("CSV musi mit sloupce 'key' a 'CZ'");
                return;
            }
            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                // Rows too short to reach both columns are skipped. With key at 0 and CZ at 3, a
                // row needs 4 cells.
                if (row.Count <= Math.Max(iKey, iCz))
                    continue;
                string cz = row[iCz];
                // A blank CZ cell leaves the game's own text for that key.
                if (string.IsNullOrEmpty(cz) || cz.Trim().Length == 0)
                    continue;
                // If a key appears twice, the later row wins.
                translations[row[iKey]] = cz;
                string full = row[iKey];
                knownLoose.Add(full.ToLowerInvariant());
                // "Abilities/Melee" adds both "abilities/melee" and "melee" to the loose set.
                int slash = full.LastIndexOf('/');
                if (slash >= 0)
                    knownLoose.Add(full.Substring(slash + 1).ToLowerInvariant());
            }
            Logger.LogInfo("Nacteno " + translations.Count + " prelozenych textu z " + path);
        }

        /// <summary>Prepise preklady ve vsech aktualne zavedenych databazich (UI strany + herni data).</summary>
        internal int ApplyAll()
        {
            // One source can be listed in Sources and also held by a loaded asset. This set keeps
            // it from being counted twice.
            var done = new HashSet<LanguageSourceData>();
            int total = 0;
            var srcs = LocalizationManager.Sources;
            if (srcs != null)
                foreach (var src in srcs)
                    if (src != null && done.Add(src))
                        total += ApplyTo(src);
            // Also finds loaded source assets that are not in LocalizationManager.Sources.
            var assets = Resources.FindObjectsOfTypeAll<LanguageSourceAsset>();
            foreach (var a in assets)
                if (a != null && a.mSource != null && done.Add(a.mSource))
                    total += ApplyTo(a.mSource);

            // Logged only once, the first time any source is found. The index is -1 when a source
            // lacks the target language.
            if (!loggedDiag && done.Count > 0)
            {
                loggedDiag = true;
                foreach (var src in done)
                {
                    Logger.LogInfo("Zdroj: terminu=" + (src.mTerms == null ? 0 : src.mTerms.Count) +
                        " jazyky=[" + string.Join(", ", src.GetLanguages().ToArray()) + "] index '" +
                        cfgTargetLanguage.Value + "'=" + src.GetLanguageIndex(cfgTargetLanguage.Value));
                }
            }
            return total;
        }

        private bool loggedDiag;

        internal void OnLanguageChanged()
        {
            int n = ApplyAll();
            // Setting applied stops the startup coroutine from retrying.
            if (n > 0)
                applied = true;
            LocalizationManager.LocalizeAll(true);
            Logger.LogInfo("Zmena jazyka na '" + LocalizationManager.CurrentLanguage + "': prepsano " + n + " textu");
        }

        /// <summary>Po zmene jazyka a po nacteni databazi znovu zapise cesky preklad.</summary>
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(LocalizationManager), "SetLanguageAndCode")]
            static void AfterSetLanguage()
            {
                if (Instance != null)
                    Instance.OnLanguageChanged();
            }

            /// <summary>
            /// A rebuilt dictionary or a freshly loaded language may restore the original strings,
            /// so the same source is written again right after.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(LanguageSourceData), "UpdateDictionary")]
            static void AfterUpdateDictionary(LanguageSourceData __instance)
            {
                if (Instance != null)
                    Instance.ApplyTo(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(LanguageSourceData), "LoadLanguage")]
            static void AfterLoadLanguage(LanguageSourceData __instance)
            {
                if (Instance != null)
                    Instance.ApplyTo(__instance);
            }
        }

        private bool applied;

        private IEnumerator ApplyWhenReady()
        {
            // At most 600 tries at 0.5 seconds each, about five minutes. The loop also ends once a
            // language change has set applied.
            for (int i = 0; i < 600 && !applied; i++)
            {
                int n = ApplyAll();
                if (n > 0)
                {
                    applied = true;
                    LocalizationManager.LocalizeAll(true);
                    Logger.LogInfo("Cestina aplikovana: " + n + " textu do jazyka '" + cfgTargetLanguage.Value + "'");
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            if (!applied)
                Logger.LogWarning("Nepodarilo se najit I2 zdroje / cilovy jazyk.");
        }

        /// <summary>Prepise CZ do radku databaze; vraci pocet. Pri dalsim volani/zmene jazyka se upravi i novy obsah.</summary>
        internal int ApplyTo(LanguageSourceData src)
        {
            if (src == null || src.mTerms == null)
                return 0;
            // Sources without the target language are left untouched.
            int idx = src.GetLanguageIndex(cfgTargetLanguage.Value);
            if (idx < 0)
                return 0;
            int n = 0;
            foreach (var term in src.mTerms)
            {
                if (term == null)
                    continue;
                string cz;
                // Terms are matched exactly and case-sensitively. Terms whose language array is
                // too short for the index are skipped.
                if (translations.TryGetValue(term.Term, out cz) && term.Languages != null && term.Languages.Length > idx)
                {
                    // Overwrites the game's own string in place for the rest of the session.
                    term.Languages[idx] = cz;
                    n++;
                }
            }
            return n;
        }
    }

    /// <summary>Behem hrani zaznamenava klice, ke kterym hra hleda preklad, do souboru chybejici.txt.</summary>
    [HarmonyPatch]
    internal static class MissingPatch
    {
        /// <summary>
        /// Picks the public static GetTranslation and GetTermTranslation overloads whose first
        /// parameter is a string and that have no ref or out parameters.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in typeof(LocalizationManager).GetMethods(
                         BindingFlags.Static | BindingFlags.Public))
            {
                if ((m.Name == "GetTranslation" || m.Name == "GetTermTranslation") &&
                    m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(string) &&
                    !m.GetParameters().Any(p => p.ParameterType.IsByRef || p.IsOut))
                    yield return m;
            }
        }

        /// <summary>
        /// __0 binds the first argument, the requested term. This runs before every lookup, which
        /// is why NoteRequested begins with cheap early returns.
        /// </summary>
        static void Prefix(string __0)
        {
            if (Plugin.Instance != null)
                Plugin.Instance.NoteRequested(__0);
        }
    }
}
