/*
 * Runs TxtInjection against the GUI stub under xunit: each test draws a string through Draw, which
 * captures the one line the stub's GUI.Label prints, and then checks that line or the strmap.txt
 * file. The static constructor makes a fresh temporary folder the current directory, puts
 * TranslateApp.exe and a strmap.txt of plain and regex rules in it, and creates the Arial and
 * Courier fonts. Some tests append to strmap.txt or add recorded lines to it, so later reads of
 * the file see those changes.
 */
namespace UnityEngineGUIPatch.Tests {
    using System;
    using System.IO;
    using System.Threading;
    using UnityEngine;
    using Xunit;

    // TxtInjection keeps its state in static fields and reads strmap.txt on its first call, so all
    // of its tests share one game folder, set up once before any of them runs.
    public class TxtInjectionTests {
        private static readonly Font Courier;
        private static readonly string StrMap;

        static TxtInjectionTests() {
            // A GUID-named folder means each run starts with only the rules written below.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "TranslateApp.exe"),
                      Environment.CurrentDirectory + "\\TranslateApp.exe");
            StrMap = Environment.CurrentDirectory + "\\strmap.txt";
            // The file starts with the NEW and DOREGEX lines. "Two|Bars|Here" has three fields,
            // and a later test expects it to have no effect. Regex rules mark the part to
            // translate with the named group key, and value1 is carried into the result.
            File.WriteAllLines(StrMap, new[] {
                "NEW",
                "DOREGEX",
                "Start Game|Spiel starten",
                "Two|Bars|Here",
                "Iron|Eisen",
                "Apple|Apfel",
                "(?<key>Level \\d+)|pass",
                "(?<key>\\w+) Sword|key",
                "Buy (?<key>\\w+) for (?<value1>\\d+)|Kaufe key fuer value1",
                "(?<key>Level)|Stufe",
            });
            // Arial is created but never assigned; the first test expects Label to switch a
            // Courier style to it.
            new Font("Arial");
            Courier = new Font("Courier");
        }

        /// <summary>
        /// Console.Out is swapped for a StringWriter during the single call and restored in
        /// finally, even if the call throws. A result looks like "(1, 2, 3, 4) [Courier] text".
        /// </summary>
        private static string Draw(string text, GUIStyle style = null, bool keepFont = false) {
            // A new default style on each call keeps a font change made by Label from carrying
            // into the next call.
            style = style ?? new GUIStyle { font = Courier };
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try {
                if (keepFont) {
                    TxtInjection.LabelX(new Rect(1, 2, 3, 4), text, style);
                } else {
                    TxtInjection.Label(new Rect(1, 2, 3, 4), text, style);
                }
            } finally {
                Console.SetOut(console);
            }

            return output.ToString().TrimEnd('\n');
        }

        [Fact]
        public void LabelDrawsTranslationInArialAndLabelXKeepsTheFont() {
            var style = new GUIStyle { font = Courier };
            Assert.Equal("(1, 2, 3, 4) [Arial] Spiel starten", Draw("Start Game", style));
            // Label changes the font on the style object it was given.
            Assert.Equal("Arial", style.font.name);

            var kept = new GUIStyle { font = Courier };
            Assert.Equal("(1, 2, 3, 4) [Courier] Spiel starten", Draw("Start Game", kept, true));
            Assert.Equal("Courier", kept.font.name);
        }

        [Fact]
        public void TextWithoutLatinLettersAndMalformedLinesAreLeftAlone() {
            // Empty and digit-only text is drawn unchanged, and "12 34" is not recorded.
            Assert.EndsWith("] ", Draw(""));
            Assert.EndsWith("] 12 34", Draw("12 34"));
            Assert.DoesNotContain("12 34|12 34", File.ReadAllLines(StrMap));
            Assert.EndsWith("] Two", Draw("Two"));
        }

        [Fact]
        public void PatternRulesRewriteText() {
            // "Level 5" hits the pass rule and stays as it is. In the other three, only the key
            // group is translated: "Iron" becomes "Eisen" through Iron|Eisen, and "Apple" becomes
            // "Apfel" with 10 put in for value1.
            Assert.EndsWith("] Level 5", Draw("Level 5"));
            Assert.EndsWith("] Stufe 5 reached", Draw("Level 5 reached"));
            Assert.EndsWith("] Eisen Sword", Draw("Iron Sword"));
            Assert.EndsWith("] Kaufe Apfel fuer 10", Draw("Buy Apple for 10"));
        }

        [Fact]
        public void NewTextIsRecordedOnceWithTheHelpersSuggestion() {
            // The repeated draw is expected to be recorded only once. The text with non-Latin
            // letters is expected not to be recorded, and "Wooden Sword" is expected to be
            // recorded only as its key "Wooden".
            Draw("Brand new text");
            Draw("Brand new text");
            Draw("Hello 世界");
            Draw("say \"hi\"\\");
            Draw("Wooden Sword");

            var lines = File.ReadAllLines(StrMap);
            Assert.Single(lines, "Brand new text|Brand new text");
            Assert.DoesNotContain(lines, line => line.StartsWith("Hello"));
            Assert.Contains("say \"hi\"\\|say \"hi\"\\", lines);
            Assert.Contains("Wooden|Wooden", lines);
            Assert.DoesNotContain(lines, line => line.StartsWith("Wooden Sword"));
        }

        [Fact]
        public void EditsToTheFileTakeEffectAfterFiveSeconds() {
            Assert.EndsWith("] Old text", Draw("Old text"));
            File.AppendAllText(StrMap, "Old text|Alter Text\n");
            // The wait of 5.5 seconds is just over the five seconds given in the test name.
            Thread.Sleep(5500);
            Assert.EndsWith("] Alter Text", Draw("Old text"));
        }

        [Fact]
        public void ExitGameShowsTheCounters() {
            // Five bracketed numbers are expected, and only the third one must be 4.
            Assert.Matches(@"\] Exit Game\[\d+\]\[\d+\]\[4\]\[\d+\]\[\d+\]$", Draw("Exit Game"));
        }
    }
}
