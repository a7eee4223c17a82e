/*
 * Translates strings passed to Unity GUI label drawing, using a pipe-separated map file in the
 * working directory that is re-read periodically. Label sends text through DoInjection and then
 * draws it with UnityEngine.GUI.Label by reflection via LabelA, while LabelX does the same but
 * leaves the style's font alone. DoInjection swaps a style's font for an Arial font, reloads exact
 * and regex rules, and then tries exact matches, a 30-second cache and regex rules in that order.
 * When the map file holds a NEW line, unknown strings are appended to it with a translation from
 * an external TranslateApp.exe. All state lives in static fields shared across calls.
 */
namespace UnityEngineGUIPatch {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Holds a computed translation; LastActiveTime is refreshed on each cache hit, and entries
    /// idle for over 30 seconds are evicted.
    /// </summary>
    public class CacheItem {
        public string Key { get; set; }
        public DateTime LastActiveTime { get; set; }
        public string Value { get; set; }
    }

    public class TxtInjection {
        /// <summary>
        /// Keyed by the untranslated input text and filled with results that did not come straight
        /// from an exact map entry.
        /// </summary>
        private static readonly Dictionary<string, CacheItem> CacheItemMap = new Dictionary<string, CacheItem>();

        /// <summary>
        /// Exact source-to-translation pairs from map lines whose left side has no "(?".
        /// </summary>
        private static readonly Dictionary<string, string> DicMap = new Dictionary<string, string>();

        private static readonly Regex RegChina = new Regex(@"([一-龥]+)");
        /// <summary>
        /// Map lines whose left side contains "(?" are regex patterns; the value is an action:
        /// "pass", "key", a template containing "key", or literal replacement text.
        /// </summary>
        private static readonly Dictionary<string, string> RegDicMap = new Dictionary<string, string>();

        private static readonly Regex RegEnglish = new Regex(@"[a-zA-Z]+");
        /// <summary>
        /// Compiled regexes cached by pattern text, so each rule is compiled once.
        /// </summary>
        private static readonly Dictionary<string, Regex> RegexsMap = new Dictionary<string, Regex>();
        private static object _arialFont;

        private static DateTime _lastClear = DateTime.Now;

        /// <summary>
        /// Starts at the default DateTime, so the first DoInjection call reads the file.
        /// </summary>
        private static DateTime _lastRead;

        public static bool DoAdd;
        public static bool DoRegex;
        /// <summary>
        /// Strings already known, whether read from the map or appended, used to avoid duplicate
        /// appends.
        /// </summary>
        private static readonly List<string> NewStr = new List<string>();

        /// <summary>
        /// Styles whose font has already been replaced.
        /// </summary>
        private static readonly List<object> StyledObjects = new List<object>();

        public static string Path;

        /// <summary>
        /// Skips text containing CJK ideographs, text already seen, and all text while DoAdd is
        /// off. Each appended line starts a process and blocks until it exits.
        /// </summary>
        public static void AddNewStr(string txt) {
            if (RegChina.IsMatch(txt)) {
                return;
            }

            if (!DoAdd) {
                return;
            }

            if (NewStr.Contains(txt)) {
                return;
            }

            NewStr.Add(txt);

            using (var sw = File.AppendText(Path)) {
                sw.WriteLine(txt + "|" + GetTranslateStr(txt));
            }
        }

        public static string DoInjection(string txt, object style) {
            var sourceText = txt;
            if (string.IsNullOrEmpty(txt)) {
                return txt;
            }

            // Sets the path lazily and creates an empty file, so later reads and appends find it.
            if (Path == null) {
                Path = Environment.CurrentDirectory + "\\strmap.txt";
                if (!File.Exists(Path)) {
                    File.Create(Path).Dispose();
                }
            }

            // Searches all loaded objects of the style's font property type and keeps the first
            // whose ToString contains "Arial". The search repeats on each styled call until one is
            // found.
            if (_arialFont == null && style != null) {
                var fontProperty = style.GetType().GetProperty("font");
                foreach (var method in style.GetType().Assembly.GetType("UnityEngine.Resources").GetMethods()) {
                    if (method.Name != "FindObjectsOfTypeAll") {
                        continue;
                    }

                    var fonts = method.Invoke(null, new object[] { fontProperty.PropertyType })
                        as System.Collections.IEnumerable;

                    foreach (var font in fonts) {
                        if (font.ToString().IndexOf("Arial", StringComparison.Ordinal) < 0) {
                            continue;
                        }

                        _arialFont = font;
                        break;
                    }
                }
            }

            // Each style object gets the font set once; StyledObjects prevents repeats.
            if (style != null && !StyledObjects.Contains(style) && _arialFont != null) {
                StyledObjects.Add(style);

                style.GetType().GetProperty("font").SetValue(style, _arialFont, null);
            }

            // Reloads at most every 5 seconds. NEW and DOREGEX lines switch on appending and regex
            // rules, and other lines must split into exactly two parts on '|'. Entries are merged,
            // not cleared, so deleted lines stay in effect until restart.
            if ((DateTime.Now - _lastRead).TotalSeconds > 5 && File.Exists(Path)) {
                using (var sr = File.OpenText(Path)) {
                    while (!sr.EndOfStream) {
                        var str = sr.ReadLine();
                        switch (str) {
                        case "NEW":
                            DoAdd = true;
                            continue;
                        case "DOREGEX":
                            DoRegex = true;
                            continue;
                        }

                        var parts = str.Split('|');
                        if (parts.Length != 2) {
                            continue;
                        }

                        if (parts[0].IndexOf("(?", StringComparison.Ordinal) >= 0) {
                            RegDicMap[parts[0]] = parts[1];
                            continue;
                        }

                        DicMap[parts[0]] = parts[1];

                        if (!NewStr.Contains(parts[0])) {
                            NewStr.Add(parts[0]);
                        }
                    }
                }

                // With DoAdd off, the next read waits just over a minute; with it on, five
                // seconds.
                _lastRead = DoAdd ? DateTime.Now : DateTime.Now.AddMinutes(1);
            }

            // Text with no Latin letters is returned as is and not cached.
            if (!RegEnglish.IsMatch(txt)) {
                return (txt);
            }

            // Appends the sizes of the internal collections, e.g. "Exit Game[3][120][4][2][150]".
            if (txt == "Exit Game") {
                return (txt + "[" + CacheItemMap.Count + "][" + DicMap.Count + "][" + RegDicMap.Count + "][" +
                        StyledObjects.Count + "][" + NewStr.Count + "]");
            }

            if (DicMap.ContainsKey(txt))
                return DicMap[txt];

            if (CacheItemMap.ContainsKey(txt)) {
                CacheItemMap[txt].LastActiveTime = DateTime.Now;
                return CacheItemMap[txt].Value;
            }

            // Eviction runs at most every 30 seconds and iterates over a copy of the values, so
            // entries can be removed during the loop.
            if ((DateTime.Now - _lastClear).TotalSeconds > 30) {
                foreach (var s in new List<CacheItem>(CacheItemMap.Values)) {
                    if ((DateTime.Now - s.LastActiveTime).TotalSeconds <= 30) {
                        continue;
                    }

                    CacheItemMap.Remove(s.Key);
                }

                _lastClear = DateTime.Now;
            }

            // Rules are tried in dictionary order, and the named group "key" supplies k.
            if (DoRegex) {
                foreach (var rule in RegDicMap) {
                    Regex regex;
                    if (RegexsMap.ContainsKey(rule.Key)) {
                        regex = RegexsMap[rule.Key];
                    } else {
                        regex = new Regex(rule.Key);
                        RegexsMap.Add(rule.Key, regex);
                    }

                    var m = regex.Match(txt);

                    var k = m.Groups["key"].Value;
                    if (!m.Success || k == null) {
                        continue;
                    }

                    string result;
                    switch (rule.Value) {
                    // Returns the text unchanged only when the key group covers the whole text.
                    case "pass":
                        if (k.Length != txt.Length) {
                            continue;
                        }

                        result = txt;
                        break;
                    // Replaces k inside txt with its translation and moves on to later rules. An
                    // untranslated k is queued for appending, and clearing sourceText keeps the
                    // whole text from being appended at the end.
                    case "key":
                        if (DicMap.ContainsKey(k)) {
                            txt = txt.Replace(k, DicMap[k]);
                            continue;
                        } else {
                            sourceText = "";
                            AddNewStr(k);
                        }

                        continue;
                    default:
                        // "key" in the template becomes the translated k, then value1 to value5
                        // become their named groups, translated when mapped. The loop stops at the
                        // first placeholder missing from the template. Example: template "key:
                        // value1", k "Gold" mapped to "Oro", value1 "10" gives "Oro: 10".
                        if (rule.Value.IndexOf("key", StringComparison.Ordinal) >= 0) {
                            if (DicMap.ContainsKey(k)) {
                                txt = rule.Value.Replace("key", DicMap[k]);
                                for (var i = 1; i <= 5; i++) {
                                    var vk = "value" + i;
                                    if (rule.Value.IndexOf(vk, StringComparison.Ordinal) < 0) {
                                        break;
                                    }

                                    var v = m.Groups[vk].Value;

                                    if (DicMap.ContainsKey(v)) {
                                        txt = txt.Replace(vk, DicMap[v]);
                                    } else {
                                        txt = txt.Replace(vk, v);
                                        AddNewStr(v);
                                    }
                                }

                                result = txt;
                            } else {
                                // The text is returned unchanged, and k is queued for appending.
                                AddNewStr(k);
                                result = txt;
                            }
                        } else {
                            // A plain value replaces the key match, and later rules still run.
                            txt = txt.Replace(k, rule.Value);
                            continue;
                        }

                        break;
                    }

                    return result;
                }
            }

            // Text that no rule changed is appended as new, and the result is cached under the
            // original text so the next call hits the cache. Any exception here is discarded.
            try {
                if (sourceText == txt) {
                    AddNewStr(txt);
                }

                CacheItemMap[sourceText] =
                    new CacheItem { Key = sourceText, Value = txt, LastActiveTime = DateTime.Now };
            } catch {
            }

            return (txt);
        }

        /// <summary>
        /// Runs TranslateApp.exe with str as one quoted argument and returns the first line of its
        /// UTF-8 output. Backslashes before a quote are doubled and the quote is escaped, and
        /// trailing backslashes are doubled so the closing quote stays literal. Example: a"b is
        /// passed as "a\"b".
        /// </summary>
        public static string GetTranslateStr(string str) {
            var p = new Process();

            var arg = Regex.Replace(str, @"(\\*)""", @"$1$1\""");
            arg = Regex.Replace(arg, @"(\\+)$", @"$1$1");

            p.StartInfo = new ProcessStartInfo();
            p.StartInfo.FileName = Environment.CurrentDirectory + "\\TranslateApp.exe";
            p.StartInfo.Arguments = "\"" + arg + "\"";
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            var value = p.StandardOutput.ReadLine();
            p.WaitForExit();
            p.Dispose();
            return value;
        }

        /// <summary>
        /// Translates the text, switching the style to the Arial font, then draws it.
        /// </summary>
        public static void Label(object position, string text, object style) {
            text = DoInjection(text, style);
            LabelA(position, text, style);
        }

        /// <summary>
        /// Finds the GUI.Label overload matching the runtime types of position, string and style,
        /// in the assembly of position's type, and invokes it statically.
        /// </summary>
        public static void LabelA(object position, string text, object style) {
            var gui = position.GetType().Assembly.GetType("UnityEngine.GUI");
            var label = gui.GetMethod("Label", new[] { position.GetType(), typeof(string), style.GetType() });
            label.Invoke(null, new[] { position, text, style });
        }

        /// <summary>
        /// Passing null as the style to DoInjection leaves the font unchanged, but translation
        /// still applies.
        /// </summary>
        public static void LabelX(object position, string text, object style) {
            text = DoInjection(text, null);
            LabelA(position, text, style);
        }
    }
}
