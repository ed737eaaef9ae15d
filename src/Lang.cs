/*
 * Supplies the Bailiff's name and messages in the language chosen by a config entry, and keeps
 * that name on each spawned monster. Bind registers the entry with "Auto" plus the codes as
 * allowed values. Code turns the setting, or in Auto mode the game's selected locale, into one of
 * the codes through Normalize, and caches the result. Pick and M look a table up by that code and
 * fall back to English, and Name is Pick on the name table. Tick, called repeatedly, copies Name
 * onto the EnemyParent of each live HuissierAI; if Bind has not run, Code behaves as in Auto mode.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Huissier
{
    /// The monster's own texts in 21 languages, the ones the game has. In "Auto" mode the game's language is used,
    /// English if the game's is not one of these.
    internal static class Lang
    {
        /// <summary>
        /// The config's allowed values follow this order, after "Auto". Normalize's last step
        /// matches only two-letter prefixes against this array, so "es-419", "pt-BR" and the two
        /// Chinese codes are reached only through its earlier branches.
        /// </summary>
        internal static readonly string[] Codes =
        {
            "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl",
            "tr", "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th"
        };

        /// <summary>
        /// Null until Bind runs; Code then reads the setting as "Auto".
        /// </summary>
        internal static ConfigEntry<string> Cfg;
        /// <summary>
        /// Last normalized code. Because codeAt starts far in the past, the first read of Code
        /// always recomputes instead of returning this initial "en".
        /// </summary>
        static string code = "en";
        // the code of the current language is re-read at most once a second
        static float codeAt = -99f;
        /// <summary>
        /// Starts at zero, so the first Tick call does its work at once; after that it holds the
        /// unscaled time of the next allowed run.
        /// </summary>
        static float nextTick;

        /// The name the monster shows when it is grabbed, per language.
        internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string>
        {
            { "en", "Bailiff" },
            { "fr", "Huissier" },
            { "de", "Gerichtsvollzieher" },
            { "es", "Alguacil" },
            { "es-419", "Alguacil" },
            { "it", "Ufficiale Giudiziario" },
            { "pt", "Oficial de Justiça" },
            { "pt-BR", "Oficial de Justiça" },
            { "ru", "Пристав" },
            { "uk", "Пристав" },
            { "pl", "Komornik" },
            { "tr", "İcra Memuru" },
            { "ja", "執行官" },
            { "ko", "집행관" },
            { "zh-Hans", "执行官" },
            { "zh-Hant", "執行官" },
            { "ar", "مأمور التنفيذ" },
            { "da", "Foged" },
            { "fi", "Ulosottomies" },
            { "sv", "Kronofogde" },
            { "th", "เจ้าพนักงานบังคับคดี" }
        };

        internal const bool HasMessages = true;

        /// The messages, by key, then per language.
        internal static readonly Dictionary<string, Dictionary<string, string>> Messages = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "shake", new Dictionary<string, string>
                {
                    { "en", "Seized! Shake it hard, away from the Bailiff's eyes, to tear the seal off" },
                    { "fr", "Saisi ! Secoue-le fort, loin des yeux de l'Huissier, pour arracher le scellé" },
                    { "de", "Gepfändet! Schüttle es kräftig, außer Sicht des Gerichtsvollziehers, um das Siegel abzureißen" },
                    { "es", "¡Embargado! Agítalo con fuerza, lejos de la vista del Alguacil, para arrancar el sello" },
                    { "es-419", "¡Embargado! Agítalo con fuerza, lejos de la vista del Alguacil, para arrancar el sello" },
                    { "it", "Pignorato! Scuotilo forte, lontano dagli occhi dell'Ufficiale Giudiziario, per strappare il sigillo" },
                    { "pt", "Penhorado! Abana-o com força, longe da vista do Oficial de Justiça, para arrancar o selo" },
                    { "pt-BR", "Penhorado! Sacuda com força, longe da vista do Oficial de Justiça, para arrancar o selo" },
                    { "ru", "Арестовано! Сильно потряси предмет вдали от глаз Пристава, чтобы сорвать пломбу" },
                    { "uk", "Арештовано! Сильно потруси предмет подалі від очей Пристава, щоб зірвати пломбу" },
                    { "pl", "Zajęte! Potrząśnij mocno, z dala od wzroku Komornika, aby zerwać plombę" },
                    { "tr", "Haciz! Mührü koparmak için İcra Memuru'nun göremeyeceği yerde sertçe salla" },
                    { "ja", "差し押さえ！執行官に見られない所で激しく振って封印をはがせ" },
                    { "ko", "압류! 집행관이 보지 않는 곳에서 세게 흔들어 봉인을 떼어내라" },
                    { "zh-Hans", "被查封！在执行官看不到的地方用力摇晃，扯掉封条" },
                    { "zh-Hant", "被查封！在執行官看不到的地方用力搖晃，扯掉封條" },
                    { "ar", "محجوز! هزّه بقوة بعيدًا عن نظر مأمور التنفيذ لتمزيق الختم" },
                    { "da", "Udlagt! Ryst den hårdt, væk fra Fogedens blik, for at rive forseglingen af" },
                    { "fi", "Ulosmitattu! Ravista sitä kovaa Ulosottomiehen näkemättä repiäksesi sinetin irti" },
                    { "sv", "Utmätt! Skaka den hårt, utom synhåll för Kronofogden, för att slita av förseglingen" },
                    { "th", "ถูกยึด! เขย่าแรง ๆ ให้พ้นสายตาเจ้าพนักงานบังคับคดี เพื่อฉีกตราผนึกออก" }
                }
            },
            {
                "tug", new Dictionary<string, string>
                {
                    { "en", "Tug of war! Back away from the Bailiff to pull it free" },
                    { "fr", "Bras de fer ! Recule loin de l'Huissier pour le lui arracher" },
                    { "de", "Tauziehen! Weich vor dem Gerichtsvollzieher zurück, um es ihm zu entreißen" },
                    { "es", "¡Tira y afloja! Aléjate del Alguacil para arrancárselo" },
                    { "es-419", "¡Jaloneo! Aléjate del Alguacil para arrebatárselo" },
                    { "it", "Tiro alla fune! Allontanati dall'Ufficiale Giudiziario per strapparglielo" },
                    { "pt", "Braço de ferro! Afasta-te do Oficial de Justiça para lho arrancar" },
                    { "pt-BR", "Cabo de guerra! Afaste-se do Oficial de Justiça para arrancar dele" },
                    { "ru", "Перетягивание! Отходи от Пристава, чтобы вырвать предмет" },
                    { "uk", "Перетягування! Відходь від Пристава, щоб вирвати предмет" },
                    { "pl", "Przeciąganie liny! Odsuń się od Komornika, żeby mu to wyrwać" },
                    { "tr", "Halat çekme! Kurtarmak için İcra Memuru'ndan geri çekil" },
                    { "ja", "綱引きだ！執行官から離れて奪い返せ" },
                    { "ko", "줄다리기! 집행관에게서 물러나 빼앗아라" },
                    { "zh-Hans", "拔河！后退远离执行官，把它夺回来" },
                    { "zh-Hant", "拔河！後退遠離執行官，把它奪回來" },
                    { "ar", "شدّ الحبل! تراجع بعيدًا عن مأمور التنفيذ لتنتزعه منه" },
                    { "da", "Tovtrækning! Træk dig væk fra Fogeden for at rive den løs" },
                    { "fi", "Köydenveto! Peräänny Ulosottomiehestä repäistäksesi sen irti" },
                    { "sv", "Dragkamp! Backa bort från Kronofogden för att slita loss den" },
                    { "th", "ชักเย่อ! ถอยห่างจากเจ้าพนักงานบังคับคดีเพื่อแย่งคืนมา" }
                }
            },
            {
                "appeal", new Dictionary<string, string>
                {
                    { "en", "Appeal: the Bailiff leaves this item alone for {0} s" },
                    { "fr", "Recours : l'Huissier laisse cet objet tranquille pendant {0} s" },
                    { "de", "Einspruch: Der Gerichtsvollzieher lässt diesen Gegenstand {0} s in Ruhe" },
                    { "es", "Recurso: el Alguacil deja este objeto en paz durante {0} s" },
                    { "es-419", "Apelación: el Alguacil deja este objeto en paz durante {0} s" },
                    { "it", "Ricorso: l'Ufficiale Giudiziario lascia stare questo oggetto per {0} s" },
                    { "pt", "Recurso: o Oficial de Justiça deixa este objeto em paz durante {0} s" },
                    { "pt-BR", "Recurso: o Oficial de Justiça deixa este item em paz por {0} s" },
                    { "ru", "Обжалование: Пристав не трогает этот предмет {0} с" },
                    { "uk", "Оскарження: Пристав не чіпає цей предмет {0} с" },
                    { "pl", "Odwołanie: Komornik zostawia ten przedmiot w spokoju na {0} s" },
                    { "tr", "İtiraz: İcra Memuru bu eşyaya {0} sn dokunmaz" },
                    { "ja", "異議申し立て：執行官は{0}秒間このアイテムに手を出さない" },
                    { "ko", "이의 신청: 집행관이 {0}초 동안 이 물건을 건드리지 않는다" },
                    { "zh-Hans", "申诉：执行官 {0} 秒内不会碰这件物品" },
                    { "zh-Hant", "申訴：執行官 {0} 秒內不會碰這件物品" },
                    { "ar", "استئناف: يترك مأمور التنفيذ هذا الغرض وشأنه لمدة {0} ث" },
                    { "da", "Klage: Fogeden lader denne genstand være i {0} s" },
                    { "fi", "Valitus: Ulosottomies jättää tämän esineen rauhaan {0} s" },
                    { "sv", "Överklagande: Kronofogden låter föremålet vara i {0} s" },
                    { "th", "ยื่นอุทธรณ์: เจ้าพนักงานบังคับคดีจะไม่แตะของชิ้นนี้ {0} วินาที" }
                }
            }
        };

        internal static void Bind(ConfigFile config)
        {
            // "Auto" goes first, so the allowed list starts with the default value passed below.
            var codes = new List<string> { "Auto" };
            codes.AddRange(Codes);
            // The entry lives in section "Language" under key "Language" with default "Auto". The
            // AcceptableValueList limits it to "Auto" and the codes, and Code still copes with a
            // null, empty or differently cased value.
            Cfg = config.Bind(
                "Language", "Language", "Auto",
                new ConfigDescription(
                    "Language of this monster's in-game texts (its name when grabbed, its messages). " +
                    "Auto = the game's language (English if the game's language is not one of these).",
                    new AcceptableValueList<string>(codes.ToArray())));
        }

        /// Sets the name of every Bailiff's enemy to the current language, four times a second.
        internal static void Tick()
        {
            // Unscaled time keeps the 0.25 s throttle running while the game's time scale is
            // changed or zero.
            if (Time.unscaledTime < nextTick)
                return;
            nextTick = Time.unscaledTime + 0.25f;
            // An exception stops this run part-way, and the whole loop runs again on the next run,
            // 0.25 s later.
            try
            {
                // Read once per run. Name goes through Code, so a changed setting or game language
                // reaches the monsters within about a second and a quarter.
                var name = Name;
                // The check on h skips entries whose Unity object has been destroyed.
                foreach (var h in HuissierAI.All)
                    if (h)
                    {
                        // Passing true also finds an EnemyParent on an inactive parent object.
                        var ep = h.GetComponentInParent<EnemyParent>(true);
                        // Writing only on a difference leaves names that are already right
                        // untouched.
                        if (ep && ep.enemyName != name)
                            ep.enemyName = name;
                    }
            }
            catch (Exception)
            {
                // a name that cannot be set is not a reason to fail
            }
        }

        /// The code of the current language: the configured one, or the game's in "Auto" mode.
        internal static string Code
        {
            get
            {
                // Example: a read at 10.3 s after one at 10.0 s returns the cached code, and a
                // read at 11.0 s recomputes it.
                if (Time.unscaledTime - codeAt < 1f)
                    return code;
                codeAt = Time.unscaledTime;

                var c = Cfg != null ? Cfg.Value : "Auto";
                // The value is trimmed and compared case-insensitively, so " auto " or "AUTO" also
                // selects the game's language.
                if (string.IsNullOrEmpty(c) || c.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    // English stays if the localization settings throw or no locale is selected.
                    c = "en";
                    try
                    {
                        var l = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
                        if (l != null) c = l.Identifier.Code;
                    }
                    catch (Exception) { }
                }
                // Configured and game codes both go through Normalize, so the cached code is
                // always one of Codes.
                code = Normalize(c);
                return code;
            }
        }

        internal static string Normalize(string c)
        {
            // Example: "zh_TW" becomes "zh-tw", and null becomes "en".
            c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
            // "zh-tw" contains "tw" and gives "zh-Hant"; "zh-cn" has none of the markers and gives
            // "zh-Hans".
            if (c.StartsWith("zh"))
                return (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo")) ? "zh-Hant" : "zh-Hans";
            // Only "es" and "es-es" give "es"; "es-mx" or a configured "es-419" give "es-419".
            if (c.StartsWith("es"))
                return (c == "es" || c == "es-es") ? "es" : "es-419";
            // Only "pt-br" gives "pt-BR"; "pt-pt" gives "pt".
            if (c.StartsWith("pt"))
                return c == "pt-br" ? "pt-BR" : "pt";
            // Other codes keep their first two letters, e.g. "fr-ca" gives "fr"; a code shorter
            // than two letters is kept whole.
            var p = c.Length >= 2 ? c.Substring(0, 2) : c;
            // A prefix not in Codes, e.g. "nl", gives "en".
            return Array.IndexOf(Codes, p) >= 0 ? p : "en";
        }

        /// <summary>
        /// Looks up the current Code in t, and falls back to English when that entry is missing or
        /// empty.
        /// </summary>
        internal static string Pick(Dictionary<string, string> t)
        {
            string s;
            if (t.TryGetValue(Code, out s) && !string.IsNullOrEmpty(s))
                return s;
            // Indexing throws KeyNotFoundException if t has no "en" entry, so every table must
            // include one.
            return t["en"];
        }

        /// <summary>
        /// Example: with Code "de" this is "Gerichtsvollzieher".
        /// </summary>
        internal static string Name { get { return Pick(NameTable); } }

        /// A message in the current language, formatted with its arguments, and the English text if that fails.
        internal static string M(string key, params object[] args)
        {
            // Example: M("appeal", 30) in English gives "Appeal: the Bailiff leaves this item
            // alone for 30 s". If the translated text fails to format, the English one is
            // formatted instead; an unknown key throws from the catch as well and reaches the
            // caller.
            try { return string.Format(Pick(Messages[key]), args); }
            catch (Exception) { return string.Format(Messages[key]["en"], args); }
        }
    }
}
