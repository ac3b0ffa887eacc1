/*
 * Translates English UI text into Chinese when the player has chosen Chinese and a system font
 * that can draw Chinese glyphs has been found; in every other case it returns the English
 * unchanged. The language flag is stored in PlayerPrefs. The font is chosen lazily, once, by the
 * first getter or T call that reaches EnsureFont. T works in three steps: an exact lookup in a
 * static table, then swapping a known label prefix while keeping the value that follows, and
 * otherwise passing the English through and recording it in Missing. Results are memoised in a
 * bounded cache, which is cleared whenever the language or the font state changes. Rows that
 * contain numbers are built directly by per-message methods, which choose between the two
 * languages using the same flag-and-font test.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    /// <summary>Chinese / English toggle with a complete UI string table (en -> zh).</summary>
    public static class L
    {
        /// <summary>
        /// Read on its own, the flag does not decide the output language: Chinese appears only when
        /// this is true and the font check has passed. Set and Toggle also clear the cache and
        /// persist the choice, whereas assigning the field directly does neither.
        /// </summary>
        public static bool zh = true;
        /// <summary>
        /// Holds each trimmed core string that reached the end of Resolve with Latin letters and no
        /// table or prefix match. As a HashSet it stores each distinct string once, and nothing in
        /// this class ever empties it.
        /// </summary>
        public static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>
        /// The stored value is 1 for Chinese and 0 for English. Load treats a missing key as 1, so
        /// a first run starts in Chinese.
        /// </summary>
        private const string K_LANG = "af.lang";
        /// <summary>
        /// The key is the full input string, padding and markers included, and the value is the
        /// resolved output. Entries are added only for inputs of at most 96 characters and only
        /// while the cache holds fewer than 2048 entries; anything beyond those limits is resolved
        /// afresh on every call.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>(512);
        private static Font _font;
        /// <summary>
        /// _fontTried makes EnsureFont run only once. _usable becomes true only after the created
        /// font reports glyphs for both test characters.
        /// </summary>
        private static bool _fontTried, _usable;

        /// <summary>
        /// These are exact family names, compared to the OS font list ignoring case. Their order
        /// here is their priority in the fallback list passed to the font.
        /// </summary>
        private static readonly string[] Hints =
        {
            "Microsoft YaHei UI", "Microsoft YaHei", "微软雅黑",
            "Noto Sans CJK SC", "Noto Sans SC", "Noto Sans CJK TC", "Noto Sans CJK JP",
            "Source Han Sans SC", "Source Han Sans CN", "思源黑体", "WenQuanYi Micro Hei", "WenQuanYi Zen Hei",
            "Droid Sans Fallback", "PingFang SC", "Hiragino Sans GB", "Heiti SC", "SimHei", "SimSun",
            "AR PL UMing CN", "Sarasa Gothic SC",
        };

        /// <summary>
        /// These are lowercase substrings, used only after the exact hints. Any installed font
        /// whose name contains one of them is added, up to six fonts in total.
        /// </summary>
        private static readonly string[] Keys =
        {
            "yahei", "noto sans cjk", "noto sans sc", "source han sans", "wenquanyi",
            "droid sans fallback", "pingfang", "hiragino", "heiti", "simhei", "simsun", "sarasa",
        };

        /// <summary>
        /// Both tables are built during static initialisation, after Hints and Keys because
        /// initialisers run in textual order. Build reads Aircraft.RotateKmh at that moment, so its
        /// value at that time is fixed into two of the keys.
        /// </summary>
        private static readonly Dictionary<string, string> _tbl = Build();
        private static readonly List<KeyValuePair<string, string>> _pre = BuildPrefixes();

        /// <summary>Full-coverage CJK UI font (picked once).</summary>
        public static Font UiFont { get { EnsureFont(); return _font; } }

        /// <summary>Pilot callsign: 我 when Chinese and the font can draw it, otherwise English "Me".</summary>
        public static string Me { get { EnsureFont(); return zh && _usable ? "我" : "Me"; } }

        /// <summary>True when the Chinese path is fully live.</summary>
        public static bool Chinese { get { EnsureFont(); return _usable && zh; } }

        /// <summary>
        /// These are counters for diagnostics only; neither depends on the language or the font.
        /// </summary>
        public static int TableSize => _tbl.Count;
        public static int PrefixCount => _pre.Count;
        /// <summary>
        /// Shows "(none)" once EnsureFont has failed, because EnsureFont sets _font to null
        /// whenever the glyph check does not pass.
        /// </summary>
        public static string FontName { get { EnsureFont(); return _font != null ? _font.name : "(none)"; } }

        /// <summary>
        /// Reads the stored flag, which defaults to Chinese, and drops cached results. It then
        /// triggers font selection, which does nothing if selection has already run.
        /// </summary>
        public static void Load()
        {
            zh = PlayerPrefs.GetInt(K_LANG, 1) != 0;
            _cache.Clear();
            EnsureFont();
        }

        /// <summary>
        /// PlayerPrefs.Save writes the value straight away instead of waiting for the application
        /// to quit.
        /// </summary>
        public static void Save()
        {
            PlayerPrefs.SetInt(K_LANG, zh ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Clears cached translations before persisting, so the next Chinese lookup runs Resolve
        /// again.
        /// </summary>
        public static void Set(bool chinese) { zh = chinese; _cache.Clear(); Save(); }

        /// <summary>
        /// Flips the current flag through Set, so the cache is cleared and the new choice is saved
        /// before the log line runs.
        /// </summary>
        public static void Toggle()
        {
            Set(!zh);
            Debug.Log("[L] language -> " + (zh ? "zh" : "en"));
        }

        /// <summary>Translate one English UI string. Unknown text falls back to English so nothing blanks out.</summary>
        public static string T(string en)
        {
            // The early returns come in a fixed order: null or empty input, English mode, and a
            // font without Chinese glyphs. Each returns the input unchanged, which gives callers
            // English in every one of these cases.
            if (string.IsNullOrEmpty(en)) return en;
            if (!zh) return en;
            EnsureFont();
            if (!_usable) return en;

            // A cache hit returns the stored result, including any lead and tail padding that
            // Resolve kept.
            if (_cache.TryGetValue(en, out string c)) return c;
            string r = Resolve(en);
            // For example, the 160-plus-character control help line is over 96 characters, so it
            // is resolved on every call and never cached.
            if (en.Length <= 96 && _cache.Count < 2048) _cache[en] = r;
            return r;
        }

        /// <summary>
        /// Splits the string into lead (leading spaces and '&gt;' characters), core and tail
        /// (trailing spaces), translates the core and puts the lead and tail back. For example,
        /// "&gt; ARCADE " gives lead "&gt; ", core "ARCADE" and tail " ", and returns "&gt; 街机模式 ".
        /// Brackets are not stripped, which is why bracketed labels have their own table entries.
        /// </summary>
        private static string Resolve(string s)
        {
            int i = 0, n = s.Length;
            while (i < n && (s[i] == ' ' || s[i] == '>')) i++;   // leading marker brackets
            while (n > i && s[n - 1] == ' ') n--;                 // trailing padding
            // A string made only of spaces and '>' characters has an empty core and is returned as
            // it came.
            if (i >= n) return s;

            // i counts the leading characters stripped and n marks where the trailing spaces
            // begin, so these three substrings together make up s exactly.
            string core = s.Substring(i, n - i);
            string lead = s.Substring(0, i), tail = s.Substring(n);
            // A core that already contains CJK text is returned whole, so text translated once is
            // not looked up again.
            if (HasCjk(core)) return s;                           // already Chinese

            // This exact lookup is case-sensitive, so "Arcade" would not match "ARCADE".
            if (_tbl.TryGetValue(core, out string hit)) return lead + hit + tail;

            // Prefixed readouts: translate the label, keep the value.
            for (int k = 0; k < _pre.Count; k++)
            {
                string key = _pre[k].Key;
                // A prefix applies only when the core is strictly longer than the key, so some
                // value follows it. The comparison is ordinal and case-sensitive. For example,
                // "RPM 2400" becomes "转速 2400". Keys are tried from longest to shortest, and the
                // first one that matches is used.
                if (core.Length > key.Length && core.StartsWith(key, System.StringComparison.Ordinal))
                    return lead + _pre[k].Value + core.Substring(key.Length) + tail;
            }

            // Genuine English left over - record it, show English rather than break layouts.
            if (HasAsciiLetters(core)) Missing.Add(core);
            // The return value is the original s, with padding and markers unchanged, not the
            // trimmed core.
            return s;
        }

        /// <summary>
        /// Only A–Z and a–z count here, so cores that are purely numbers or symbols, such as "120"
        /// or "--", are never added to Missing.
        /// </summary>
        private static bool HasAsciiLetters(string s)
        {
            for (int j = 0; j < s.Length; j++)
            {
                char c = s[j];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) return true;
            }
            return false;
        }
        /// <summary>
        /// Every character from U+2E80 upward counts as CJK. That range covers the CJK radical,
        /// ideograph and punctuation blocks, but it also includes everything above them, such as
        /// fullwidth forms and surrogate halves.
        /// </summary>
        private static bool HasCjk(string s)
        {
            for (int j = 0; j < s.Length; j++) if (s[j] >= 0x2E80) return true;
            return false;
        }

        /// <summary>Translate a proper noun (airfield / slot / callsign); unknown names pass through.</summary>
        public static string Name(string en) { return T(en); }

        // ---- formatted rows (numbers vary, so built rather than looked up) ----
        public static string ScoreRow(int score, int kills, int deaths) =>
            zh && _usable ? "得分 " + score + "    击落 " + kills + " / 阵亡 " + deaths
                          : "SCORE " + score + "    K " + kills + " / D " + deaths;
        /// <summary>
        /// Like every row builder here, this tests zh &amp;&amp; _usable without calling
        /// EnsureFont. Until something has run font selection, _usable is false and the English
        /// form is produced.
        /// </summary>
        public static string InfoSpeed(int kmh) => zh && _usable ? "速度 " + kmh + " 千米/小时" : "SPEED " + kmh + " km/h";
        public static string InfoAlt(int metres) => zh && _usable ? "高度值 " + metres : "ALTITUDE " + metres + " m";
        public static string InfoAmmo(int rounds) => zh && _usable ? "弹药量 " + rounds : "AMMO " + rounds;
        public static string EndStats(int score, int kills, int deaths) =>
            zh && _usable ? "得分 " + score + "    击落 " + kills + "    阵亡 " + deaths
                          : "SCORE " + score + "    KILLS " + kills + "    DEATHS " + deaths;
        public static string DeployHint(int deaths) =>
            zh && _usable ? "阵亡 " + deaths + "      点击地图上的出生点即可出击" : "DEATHS " + deaths + "      CLICK A SPAWN MARKER TO DEPLOY";
        public static string SpawnAlt(float alt, float dist) =>
            zh && _usable ? "高度 " + alt.ToString("0") + " m      距中心 " + dist.ToString("0") + " m"
                          : "ALT " + alt.ToString("0") + " m      " + dist.ToString("0") + " m from centre";
        /// <summary>
        /// In Chinese, the field name passes through Name, which means T, so a listed airfield is
        /// translated. In English the field name is used as given.
        /// </summary>
        public static string SlotLine(string field, bool air) => zh && _usable
            ? Name(field) + (air ? " · 空中 2 km" : " · 跑道起飞位")
            : field + (air ? " · AIR START 2 KM" : " · RUNWAY START");
        /// <summary>
        /// n is concatenated unformatted, so 0 or a negative count is printed exactly as passed.
        /// </summary>
        public static string SlotsLine(int n) => zh && _usable ? n + " 个起飞位" : n + "  SLOTS";
        public static string RepairLine(string field, int seconds) =>
            zh && _usable ? Name(field) + "      维修 " + seconds + " s    推油门将中断（进度清零）"
                          : field + "      " + seconds + " s    THROTTLE UP ABORTS (PROGRESS LOST)";
        public static string RepairAborted() => zh && _usable ? "维修中断  -  进度清零" : "REPAIR ABORTED  -  PROGRESS LOST";
        public static string StopToRepair() => zh && _usable ? "停稳后机组开始维修  -  按住 S 刹车" : "STOP TO REPAIR  -  HOLD S FOR WHEEL BRAKES";
        /// <summary>
        /// The penalty goes after a literal minus sign, so passing a negative value would print two
        /// minus signs.
        /// </summary>
        public static string BailPrompt(int penalty) =>
            zh && _usable ? "按住 J 3 秒弃机        本次 -" + penalty + " 分" : "HOLD  J  3 s  TO ABANDON        -" + penalty + " SCORE";
        public static string BailingOut(float left) => zh && _usable ? "弃机中   " + left.ToString("0.0") + " s" : "BAILING OUT   " + left.ToString("0.0") + " s";
        public static string EnemyField(string name) => zh && _usable ? "敌方机场  -  " + Name(name) : "ENEMY AIRFIELD  -  " + name;
        public static string ShortRunway(float metres) =>
            zh && _usable ? "前方只剩 " + metres.ToString("0") + " 米跑道  -  按 Q/E 掉头滑回" : "RUNWAY ENDS IN " + metres.ToString("0") + " M  -  TURN ROUND (Q/E)";
        public static string LeavingArea(float km) => zh && _usable ? "正在飞离战区   " + km.ToString("0.0") + " km" : "LEAVING COMBAT AREA   " + km.ToString("0.0") + " km";
        public static string AoaLine(int aoa) => zh && _usable ? "迎角 " + aoa + "°   推杆低头 + 满油门" : "AOA " + aoa + "°   PUSH NOSE DOWN  +  FULL THROTTLE";
        public static string GearFlapsLine(bool gear, bool flaps) =>
            zh && _usable ? (gear ? "起落架放下" : "起落架收起") + "      " + (flaps ? "襟翼放下" : "襟翼收起")
                          : (gear ? "GEAR DOWN" : "GEAR UP") + "      " + (flaps ? "FLAPS DOWN" : "FLAPS UP");
        public static string BellyGrounded() => zh && _usable ? "机腹擦地  -  推力锁定 0%  -  按 G 放下起落架" : "BELLY SCRAPE  -  THRUST LOCKED AT 0%  -  PRESS G FOR GEAR";
        public static string BellyWarn() => zh && _usable ? "起落架收起  -  着陆将机腹擦地" : "GEAR UP  -  LANDING WILL BE ON THE BELLY";
        public static string GearOnDeck() => zh && _usable ? "轮子在地面上，起落架收不起来" : "GEAR CANNOT RETRACT WITH THE WHEELS ON THE DECK";
        public static string SensLine(float v) => zh && _usable ? "鼠标灵敏度   " + v.ToString("0.0") + "x    （瞄准 + 跟随）" : "MOUSE SENSITIVITY   " + v.ToString("0.0") + "x    (AIM + FOLLOW)";
        public static string ScreenHint(int w, int h) => zh && _usable ? "窗口模式立即生效并会记住      " + w + " x " + h : "window mode applies at once and is remembered      " + w + " x " + h;
        public static string BailedOutFeed(int penalty) => zh && _usable ? "弃机    -" + penalty + " 分" : "BAILED OUT    -" + penalty + " SCORE";
        /// <summary>
        /// With no callsign this returns the table translation of "Bailed out", which goes through
        /// T and so obeys the same language and font checks. With a callsign, it appends a
        /// localised bail-out suffix to the name.
        /// </summary>
        public static string BailCause(string callsign) => string.IsNullOrEmpty(callsign) ? T("Bailed out") : callsign + (zh && _usable ? "  （弃机）" : "  (bail-out)");
        /// <summary>
        /// This line is identical in both languages. Null names become "?", and the names
        /// themselves are never translated here.
        /// </summary>
        public static string FeedLine(string killer, string victim) => (killer ?? "?") + "  →  " + (victim ?? "?");

        // ------------------------------------------------------------------ fonts
        private static void EnsureFont()
        {
            // _fontTried is set before any work is done, so later calls return at once even if
            // this first attempt fails.
            if (_fontTried) return;
            _fontTried = true;

            var picked = new List<string>();
            string[] osFonts = new string[0];
            // The OS font query can throw on some platforms; in that case the matching steps below
            // simply find nothing.
            try { osFonts = Font.GetOSInstalledFontNames(); } catch { osFonts = new string[0]; }

            // A font named in the AIRFIGHT_FONT environment variable is placed first, so it
            // becomes the primary face and every other pick acts as a fallback.
            string envFont = System.Environment.GetEnvironmentVariable("AIRFIGHT_FONT");
            if (!string.IsNullOrEmpty(envFont)) picked.Add(envFont);

            // Each hint adds at most one installed name, its first case-insensitive match, and
            // duplicates are skipped. The cap of six fonts applies only to the keyword pass that
            // follows, not to this one.
            for (int h = 0; h < Hints.Length; h++)
                for (int i = 0; i < osFonts.Length; i++)
                    if (string.Equals(osFonts[i], Hints[h], System.StringComparison.OrdinalIgnoreCase))
                    { if (!picked.Contains(osFonts[i])) picked.Add(osFonts[i]); break; }

            // The hint names cover Windows/mac; a Linux box that shipped any CJK face matches by keyword.
            for (int k = 0; k < Keys.Length && picked.Count < 6; k++)
                for (int i = 0; i < osFonts.Length; i++)
                    if (osFonts[i].IndexOf(Keys[k], System.StringComparison.OrdinalIgnoreCase) >= 0
                        && !picked.Contains(osFonts[i]))
                    { picked.Add(osFonts[i]); if (picked.Count >= 6) break; }

            // Nothing matched - try the hints anyway.
            if (picked.Count == 0) picked.AddRange(Hints);
            // The list is passed as a fallback chain at size 32. If no installed name matched,
            // this falls back to the full hint list, hoping the OS can resolve one of those names
            // anyway.
            try { _font = Font.CreateDynamicFontFromOSFont(picked.ToArray(), 32); }
            catch (System.Exception ex) { Debug.LogWarning("[L] dynamic font failed: " + ex.Message); _font = null; }
            if (_font != null)
            {
                // Pre-warm glyphs, then trust the actual font rather than the name we picked.
                try { _font.RequestCharactersInTexture("飞行空中决战", 32, FontStyle.Normal); } catch { }
                // Both test glyphs must be present. A font that resolved to a Latin-only face
                // fails this check and switches the whole UI to English.
                try { _usable = _font.HasCharacter('飞') && _font.HasCharacter('机'); }
                catch { _usable = false; }
            }
            // Setting _font to null here makes UiFont return null and FontName show "(none)", so
            // callers must handle the null font.
            if (!_usable)
            {
                // No CJK face - run fully English rather than draw tofu boxes.
                Debug.LogWarning("[L] no CJK system font (" + osFonts.Length + " installed); the UI stays English.");
                _font = null;
            }
            else Debug.Log("[L] UI font = " + _font.name + "  (" + osFonts.Length + " system fonts)");
            // Drops any result stored under the earlier state, so later T calls resolve again with
            // the decided font.
            _cache.Clear();
        }

        /// <summary>
        /// Queries the OS again on each call instead of reusing the list from EnsureFont, and
        /// returns an empty array if the query throws.
        /// </summary>
        public static string[] InstalledFonts() { try { return Font.GetOSInstalledFontNames(); } catch { return new string[0]; } }

        /// <summary>
        /// Each key includes its trailing separator, so "THR " matches "THR 80%" but not
        /// "THROTTLE".
        /// </summary>
        private static List<KeyValuePair<string, string>> BuildPrefixes()
        {
            var p = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("ENGINE OVERHEAT  ", "引擎过热  "),
                new KeyValuePair<string, string>("ENEMY AIRFIELD  -  ", "敌方机场  -  "),
                new KeyValuePair<string, string>("FIRE x", "起火 ×"),
                new KeyValuePair<string, string>("HYD ", "液压 "),
                new KeyValuePair<string, string>("THR ", "油门 "),
                new KeyValuePair<string, string>("RPM ", "转速 "),
                new KeyValuePair<string, string>("ALT ", "高度 "),
            };
            // Longest prefix wins.
            p.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            // The four keys of length 4 may end up in any order, because List.Sort is not stable,
            // but no two of them can match the same string, so the order does not matter.
            return p;
        }

        /// <summary>
        /// The local Add writes through the indexer, so a repeated key replaces the earlier entry
        /// silently and the last one wins. Keys use the default ordinal comparer, which is
        /// case-sensitive.
        /// </summary>
        private static Dictionary<string, string> Build()
        {
            var d = new Dictionary<string, string>(256);
            void Add(string en, string cn) => d[en] = cn;

            // ---- title ----
            Add("AIR FIGHT", "空中决战");
            Add("WWII ARCADE DOGFIGHT", "二战空战");

            // ---- plane select ----
            Add("P-40 WARHAWK", "P-40 战鹰");
            // Resolve does not strip brackets, so "[ P-40 WARHAWK ]" needs its own entry; the bare
            // name alone would not match it.
            Add("[ P-40 WARHAWK ]", "[ P-40 战鹰 ]");
            Add("Bf 109 E-4", "Bf 109 E-4");
            Add("[ Bf 109 E-4 ]", "[ Bf 109 E-4 ]");
            Add("MODERN JET DOGFIGHT  -  2nd GENERATION", "现代喷气狗斗  -  第二代战机");
            Add("WWII PROPS", "二战螺旋桨");
            Add("[ WWII PROPS ]", "[ 二战螺旋桨 ]");
            Add("  WWII PROPS  ", "  二战螺旋桨  ");
            Add("MODERN JETS", "现代喷气机");
            Add("[ MODERN JETS ]", "[ 现代喷气机 ]");
            Add("  MODERN JETS  ", "  现代喷气机  ");
            Add("MiG-21PF", "米格-21PF");
            Add("[ MiG-21PF ]", "[ 米格-21PF ]");
            Add("  MiG-21PF  ", "  米格-21PF  ");
            Add("MIRAGE IIIE", "幻影 IIIE");
            Add("[ MIRAGE IIIE ]", "[ 幻影 IIIE ]");
            Add("  MIRAGE IIIE  ", "  幻影 IIIE  ");
            Add("F-4M PHANTOM", "F-4M 鬼怪");
            Add("[ F-4M PHANTOM ]", "[ F-4M 鬼怪 ]");
            Add("  F-4M PHANTOM  ", "  F-4M 鬼怪  ");
            Add("CLICK TO CHOOSE AIRCRAFT", "点击选择座机");
            // At over 96 characters, this line skips the cache, so every frame that draws it pays
            // for a full lookup.
            Add("MOUSE  aim ring      WHEEL  throttle      LMB / SPACE  guns      MIDDLE-CLICK  lock      R  missile      Z  flare      X  chaff      V  cycle weapon      B  gun pod (F-4)",
                "鼠标  瞄准环      滚轮  油门      左键 / 空格  机炮      中键  锁定      R  导弹      Z  热焰      X  箔条      V  切换导弹      B  机炮吊舱（F-4）");

            // ---- mode picker ----
            Add("ARCADE", "街机模式");
            Add("[ ARCADE ]", "[ 街机模式 ]");
            Add("HISTORICAL", "历史模式");
            Add("[ HISTORICAL ]", "[ 历史模式 ]");
            Add("FULL REAL", "全真模式");
            Add("[ FULL REAL ]", "[ 全真模式 ]");
            Add("CLICK TO CHOOSE BATTLE MODE  -  arcade: lead ring / historical: no lead ring / full real: cockpit, no markers",
                "点击选择战斗模式  -  街机：前量圈 / 历史：无前量圈 / 全真：座舱、无标记");

            // ---- spawn select ----
            Add("[ AIRFIELD START ]", "[ 机场起飞 ]");
            Add("AIRFIELD START", "机场起飞");
            Add("[ AIRFIELD START - FULL REAL LOCKED ]", "[ 机场起飞 - 全真锁定 ]");
            Add("[ AIR START ]", "[ 空中起飞 ]");
            Add("AIR START", "空中起飞");
            Add("AIR START (FULL REAL DISABLED)", "空中起飞（全真禁用）");
            Add("CLICK TO CHOOSE SPAWN  -  runway roll-out or 2 km up", "点击选择出生方式  -  跑道滑跑  或  2 km 空中");
            Add("Full real always rolls from the runway", "全真模式固定从跑道起飞");
            Add("TAKE OFF", "起飞");
            Add("callsign  TYPE  distance", "呼号      机型      距离");
            Add("MOUSE  aim ring      WHEEL  throttle      LMB / SPACE  fire", "鼠标  瞄准环      滚轮  油门      左键 / 空格  开火");
            Add("MOUSE  head look (C recentre)      WHEEL  throttle      LMB / SPACE  fire", "鼠标  转头视角（C 回正）      滚轮  油门      左键 / 空格  开火");
            Add("RED = enemy, BLUE = ally (tag above each plane). MIDDLE-CLICK a bandit to mark it - a lead circle shows its predicted aim point.",
                "红色为敌机，蓝色为友机（标签在机体上方）。中键点击敌机可标记，圆环显示预测弹着点。");
            Add("HISTORICAL: NO LEAD RING - aim by hand. Enemy tags appear only inside your forward view; empty guns reload only on your friendly airfield.",
                "历史模式：无前量圈 - 手动提前量。敌机标签仅在视野前方出现；打空弹药需降落己方机场补给。");
            Add("FULL REAL: FIRST-PERSON COCKPIT - no lead ring, no markers, no instructor. Fly by the seat of your pants; land on your own field to rearm.",
                "全真模式：第一人称座舱 - 无前量圈、无标记、无驾驶辅助。凭感觉操纵；降落己方机场才能补给弹药。");
            Add("W / S  throttle + brakes (ground)    WEP = hold W at full throttle    F  flaps    G  gear    V  camera (full real locked)    HOLD C  look around",
                "W / S  油门 + 刹车（地面）    加力 = 满油门按住 W    F 襟翼    G 起落架    V 视角（全真锁定）    按住 C 环视（座舱内按一下回正）");
            Add("UP / DOWN or I / K  elevator      A / D  aileron      Q / E  rudder      RMB  zoom      ESC  pause",
                "↑ / ↓ 或 I / K  升降舵      A / D 副翼      Q / E 方向舵      右键  变焦      ESC  暂停");
            Add("Q / E  turn (bank + yaw)      A / D  aileron (roll)      RMB  zoom (toggle)      ESC  pause + settings",
                "Q / E 转向（压坡 + 偏航）      A / D 副翼（滚转）      右键 变焦（按一次切换）      ESC 暂停与设置");

            // ---- pause ----
            Add("PAUSED", "已暂停");
            Add("DISPLAY", "画面");
            Add("WINDOW MODE", "窗口模式");
            Add("FLIGHT CONTROLS", "飞行操作");
            Add("SENSITIVITY (aim + follow)", "灵敏度（瞄准 + 跟随）");
            Add("AUTO-CENTRE", "自动回中");
            Add("ON", "开"); Add("OFF", "关");
            Add("CENTRE RATE", "回中速率");
            Add("CENTRE DELAY", "回中延迟");
            Add("UP / DOWN  select      LEFT / RIGHT or WHEEL  change", "上 / 下 选择      左 / 右 或滚轮 调整");
            Add("ESC or click to resume", "ESC 或点击继续");
            Add("press L to switch language", "按 L 切换语言");
            Add("WINDOWED", "窗口化");
            Add("BORDERLESS FULL", "无边框全屏");
            Add("EXCLUSIVE FULL", "独占全屏");
            Add("CLICK THE WINDOW TO TAKE CONTROL", "点击窗口接管操作");
            Add("QUIT", "退出"); Add("QUIT TO DESKTOP", "退出游戏");
            Add("ENTER", "回车");

            // ---- HUD ----
            Add("ALT m", "高度 m");
            // A bare label such as "THR" is caught by the exact lookup. A readout such as "THR
            // 80%" misses here and is caught by the "THR " prefix instead.
            Add("THR", "油门"); Add("RPM", "转速"); Add("WEP", "加力"); Add("OIL", "油温"); Add("WTR", "水温");
            Add("AMMO", "弹药"); Add("RELOAD", "装填"); Add("TARGET", "目标");
            // Short generic words are translated the same way wherever they appear, because
            // lookups carry no context.
            Add("POD OFF", "吊舱未挂"); Add("EMPTY", "已打光"); Add("OUT", "失效"); Add("RDS", "发");
            Add("LEAD", "提前量"); Add("LOCK", "锁定"); Add("ZOOM", "变焦"); Add("DAMAGE", "受损");
            Add("OVERSPEED", "超速"); Add("STALL", "失速"); Add("PULL UP", "拉起");

            // ---- fields & slots ----
            Add("CORAL BASE", "珊瑚基地");
            Add("IRON CAPE", "铁角机场");
            Add("SLOT 1", "起飞位 1");
            Add("SLOT 2", "起飞位 2");
            Add("SLOT 3", "起飞位 3");
            Add("SLOT 4", "起飞位 4");
            Add("SLOT 5", "起飞位 5");
            Add("SLOT 6", "起飞位 6");
            Add("SLOTS", "起飞位");
            Add("FLAK", "防空炮");
            Add("AA GUN", "高射机枪");

            // ---- runway & bail ----
            Add("REPAIRING", "维修中");
            Add("AIRFRAME REPAIRED", "机体修复完毕");
            // Aircraft.RotateKmh.ToString("0") gives "165", so the key reads "...PULL UP AT 165 KM/H". The
            // caller's text must match it exactly to be translated.
            Add("THROTTLE UP  -  PULL UP AT " + Aircraft.RotateKmh.ToString("0") + " KM/H", "推油门  -  " + Aircraft.RotateKmh.ToString("0") + " km/h 时轻拉杆");
            Add("THROTTLE UP TO ROLL   -   PULL UP AT " + Aircraft.RotateKmh.ToString("0") + " KM/H", "推油门滑跑   -   " + Aircraft.RotateKmh.ToString("0") + " km/h 时轻拉杆");
            Add("RELEASE TO CANCEL", "松开取消");

            // ---- end of life ----
            Add("SHOT DOWN", "被击落");
            Add("AIRFRAME LOST", "机体损毁");
            Add("PREPARING RESPAWN", "正在准备重生");
            Add("VICTORY", "胜利");
            Add("DEFEAT", "战败");
            Add("PRESS R TO FLY AGAIN", "按 R 再次起飞");

            // ---- cause words ----
            Add("Bailed out", "弃机");
            Add("Cockpit hit", "座舱中弹");
            Add("Structural", "结构断裂");
            Add("Overstress", "过载解体");
            Add("Mid-air", "空中相撞");
            Add("Terrain", "撞地");
            Add("Water", "坠海");
            Add("Allies", "盟军");
            Add("Axis", "轴心");
            Add("nobody", "无人");
            Add("Fuselage", "机身解体");

            // ---- combat feed ----
            Add("HIT", "击中");
            Add("SEVERE DAMAGE", "重创目标");
            Add("FATAL DAMAGE", "致命攻击");
            Add("AIRCRAFT DESTROYED", "摧毁空中目标");
            Add("AIRFRAME", "机体");
            Add("PILOT OK", "飞行员正常");
            Add("PILOT DOWN", "飞行员阵亡");
            Add("FUEL LEAK", "燃油泄漏");
            Add("HITS", "命中");
            Add("LOST", "已断");
            Add("n/a", "无");

            // ---- belt picker ----
            Add("AMMUNITION BELT", "弹药弹链");
            Add("SELECTED SPAWN", "已选出生点");
            Add("DEPLOY", "出击");
            Add("1-6  spawn      TAB / ARROWS  belt      ENTER  deploy", "1-6  出生点      TAB / 方向键  弹链      ENTER  出击");
            // Any UI string that is exactly "N" after trimming becomes 北.
            Add("N", "北");

            // ---- airfield names ----
            Add("NORTH RIDGE", "北岭");
            Add("NORTHEAST", "东北");
            Add("EAST CAPE", "东角");
            Add("SOUTH BAY", "南湾");
            Add("SOUTHWEST", "西南");
            Add("WEST RIDGE", "西岭");

            // ---- belt blurb extremes ----
            Add("TRACER", "曳光");
            Add("UNIVERSAL", "通用");
            Add("STEALTH", "匿踪");
            Add("visible stream, -8% damage", "可见弹道，伤害 -8%");
            Add("no stream, +10% damage", "无弹道，伤害 +10%");
            Add("faint stream, full damage", "淡弹道，全额伤害");

            // ---- free look hint ----
            Add("FREE LOOK   -   hold C, release to recentre", "自由视角   -   按住 C，松开回中");
            Add("FREE LOOK  -  C", "自由视角  -  C");
            // The returned dictionary is stored in _tbl and never changed afterwards.
            return d;
        }
    }
}
