/*
 * Exercises the dictionary look-up rules, the MiniJson reader, the menu mnemonic helpers and the
 * command handler's error replies. Each test builds its own dictionary, file or string builder, so
 * no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace PrisaRio.Tests
{
    /// <summary>The rules the translation jobs rest on: look-up order, compound ports, ellipsis forms,
    /// the JSON reader, menu mnemonics and the pipe's error replies.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Builds the fixture for the look-up tests. The empty key and the "nonsense" kind are
        /// expected to be dropped, so 3 names, 2 ports and 1 chapter give the 6 entries counted
        /// later.
        /// </summary>
        static ChineseDictionary Dict()
        {
            var d = new ChineseDictionary();
            d.AddTable("names", new Dictionary<string, string> { { "Point", "点" }, { "Open...", "打开" }, { "Save…", "保存" }, { "", "空" } });
            d.AddTable("ports", new Dictionary<string, string> { { "Base", "基" }, { "Base Plane", "基准平面" } });
            d.AddTable("chapters", new Dictionary<string, string> { { "Plane", "平面" } });
            d.AddTable("nonsense", new Dictionary<string, string> { { "X", "叉" } });
            return d;
        }

        [Fact]
        public void LookupTriesExactTrimmedThenBothEllipsisForms()
        {
            var d = Dict();
            Assert.Equal("点", d.Name("Point"));
            Assert.Equal("点", d.Name("  Point "));
            // The key is stored with three dots and asked for with the single ellipsis character;
            // the next line does the reverse, so both forms must be tried.
            Assert.Equal("打开", d.Name("Open…"));
            Assert.Equal("保存", d.Name("Save..."));
            // Look-up is case-sensitive, and an empty query finds nothing even though an empty key
            // was offered.
            Assert.Null(d.Name("point"));
            Assert.Null(d.Name(""));
            Assert.Equal(6, d.TotalEntries); // empty key and unknown kind are dropped
        }

        [Fact]
        public void PortsPreferExactEntryThenComposeWordByWord()
        {
            var d = Dict();
            Assert.Equal("基准平面", d.Port("Base Plane"));
            // There is no exact entry for "Base Point", so each word is looked up on its own.
            // "Base" comes from ports and "Point" from names, and the parts are joined without a
            // separator.
            Assert.Equal("基点", d.Port("Base Point"));      // ports, then names
            // A miss keeps its English word, and the result is still non-null because one word
            // matched.
            Assert.Equal("平面Origin", d.Port("Plane Origin")); // chapters; misses keep English
            // When every word misses, the result is null.
            Assert.Null(d.Port("Other Thing"));
            Assert.Null(d.Port("Vector"));
        }

        [Fact]
        public void LoadReadsJsonTablesAndSurvivesABrokenFile()
        {
            string f = Path.GetTempFileName();
            // The numeric "n" entry is not a string, so only Circle, File and the ui entry count
            // toward 3.
            File.WriteAllText(f, "{\"names\":{\"Circle\":\"圆\"},\"menus\":{\"File\":\"文件\",\"n\":3},\"ui\":{\"Search…\":\"搜索…\"}}");
            var d = ChineseDictionary.Load(f);
            Assert.Equal("圆", d.Name("Circle"));
            Assert.Equal("文件", d.Menu("File"));
            Assert.Equal("搜索…", d.UiText("Search..."));
            Assert.Equal(3, d.TotalEntries);
            // Truncated JSON must give an empty dictionary rather than an exception.
            File.WriteAllText(f, "{\"names\":");
            Assert.Equal(0, ChineseDictionary.Load(f).TotalEntries);
        }

        [Fact]
        public void MiniJsonReadsEveryValueKindAndRejectsBadText()
        {
            var o = (Dictionary<string, object>)MiniJson.Parse(" {\"a\":[1,-2.5,true,false,null],\"s\":\"x\\\"\\u70b9\\n\",\"o\":{}} ");
            var a = (List<object>)o["a"];
            Assert.Equal(1L, a[0]);
            Assert.Equal(-2.5, a[1]);
            Assert.Equal(true, a[2]);
            Assert.Null(a[4]);
            Assert.Equal("x\"点\n", o["s"]);
            Assert.Empty((Dictionary<string, object>)o["o"]);
            // Covers an unclosed object, a missing colon, a trailing comma, a bare word, trailing
            // text and an unterminated string.
            foreach (var bad in new[] { "{", "{\"a\" 1}", "[1,]", "nope", "{} x", "\"open" })
                Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
        }

        [Fact]
        public void MnemonicsAreStrippedAndCarriedOver()
        {
            Assert.Equal("File", MenuTextLocaliser.StripMnemonic("&File"));
            // A bracketed "(&F)" suffix is removed whole, and "&&" collapses to one literal
            // ampersand.
            Assert.Equal("文件", MenuTextLocaliser.StripMnemonic("文件(&F)"));
            Assert.Equal("A & B", MenuTextLocaliser.StripMnemonic("A && B"));
            // The letter after a single & in the source is appended to the translation as a
            // bracketed mnemonic.
            Assert.Equal("预览(&P)", MenuTextLocaliser.KeepMnemonic("&Preview", "预览"));
            Assert.Equal("文件(&F)", MenuTextLocaliser.KeepMnemonic("文件(&F)", "文件"));
            Assert.Equal("预览", MenuTextLocaliser.KeepMnemonic("Preview", "预览"));
            // A doubled ampersand is not a mnemonic, so the translation is returned unchanged.
            Assert.Equal("A 和 B", MenuTextLocaliser.KeepMnemonic("A && B", "A 和 B"));
        }

        [Fact]
        public void PipeCommandsAnswerOkFalseForBadRequests()
        {
            Assert.Contains("\"ok\":false", CommandHandler.Handle(""));
            Assert.Contains("bad json", CommandHandler.Handle("{\"cmd\":"));
            Assert.Contains("unknown cmd: fly", CommandHandler.Handle("{\"cmd\":\"fly\"}"));
            // A JSON array has no cmd field, so the reply names an empty command.
            Assert.Contains("unknown cmd: ", CommandHandler.Handle("[1]"));
            var sb = new StringBuilder();
            CommandHandler.AppendString(sb, "a\"b\\c\n\u0001");
            Assert.Equal("\"a\\\"b\\\\c\\n\\u0001\"", sb.ToString());
        }
    }
}
