// Stand-in for Grasshopper 2's documentation system (Grasshopper2.Documentation in Grasshopper2.dll):
// .term/.spec/.topic files ("Field: value" lines) read into memory, plus help pages generated from the
// component library for components without a .spec file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper2.Framework;
using Grasshopper2.UI;

namespace Grasshopper2.Documentation
{
    /// <summary>A documentation page: a term, a spec or a topic.</summary>
    public abstract class Page
    {
        protected Page(string name) { Name = name; }

        public string Name { get; }
        public string ContentSimple { get; set; } = "";
        public string ContentAdvanced { get; set; } = "";
        /// <summary>The file text as last read, or null for generated pages.</summary>
        internal string FileText { get; set; }
        internal Dictionary<string, string> Fields { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Replaces text in the page content.</summary>
        public void FindReplaceContent(string find, string replace)
        {
            if (string.IsNullOrEmpty(find)) return;
            ContentSimple = ContentSimple?.Replace(find, replace ?? "");
            ContentAdvanced = ContentAdvanced?.Replace(find, replace ?? "");
        }

        /// <summary>What a help window shows: the file text, or the generated content.</summary>
        internal string Text =>
            FileText ?? (string.IsNullOrEmpty(ContentAdvanced) ? ContentSimple : ContentSimple + "\n\n" + ContentAdvanced);

        internal string Field(string name) => Fields.TryGetValue(name, out var v) ? v : "";
    }

    public sealed class Term : Page
    {
        public Term(string name) : base(name) { }
        public string Word => Field("Word");
        public string Plural => Field("Plural");
        public string Definition => Field("Definition");
        public string Notes => Field("Notes");
    }

    public sealed class Spec : Page
    {
        public Spec(string name) : base(name) { }
        public string Keywords => Field("Keywords");
    }

    public sealed class Topic : Page
    {
        public Topic(string name) : base(name) { }
        public string Title => Field("Title");
        public string Category => Field("Category");
    }

    /// <summary>The pages read from the documentation folder.</summary>
    public sealed class Database
    {
        static readonly Regex FieldLine = new Regex(@"^([A-Za-z][A-Za-z ]{0,24}):[ \t]?(.*)$");
        static readonly HashSet<string> Headers = new HashSet<string>(new[]
        {
            "Word", "Plural", "Class", "Definition", "Notes", "External", "Id", "Simple", "Advanced", "Keywords",
            "Examples", "Title", "Category", "References", "Summary"
        }, StringComparer.OrdinalIgnoreCase);

        internal Database(string folder) { Folder = folder; }

        public string Folder { get; }
        internal Dictionary<string, Term> Terms { get; private set; } = new Dictionary<string, Term>();
        internal Dictionary<string, Spec> Specs { get; private set; } = new Dictionary<string, Spec>();
        internal Dictionary<string, Topic> Topics { get; private set; } = new Dictionary<string, Topic>();

        /// <summary>Re-reads every .term, .spec and .topic file into memory.</summary>
        public void UpdateFiles()
        {
            Terms = Read("Terms", "*.term", n => new Term(n), p => (p.Field("Definition"), p.Field("Notes")));
            Specs = Read("Specs", "*.spec", n => new Spec(n), p => (p.Field("Simple"), p.Field("Advanced")));
            Topics = Read("Topics", "*.topic", n => new Topic(n), p => (p.Field("Simple"), p.Field("Advanced")));
        }

        Dictionary<string, T> Read<T>(string sub, string pattern, Func<string, T> make, Func<T, (string, string)> content) where T : Page
        {
            var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            string dir = Path.Combine(Folder ?? "", sub);
            if (!Directory.Exists(dir)) return result;
            foreach (var file in Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.Ordinal))
            {
                var page = make(Path.GetFileNameWithoutExtension(file));
                page.FileText = File.ReadAllText(file, Encoding.UTF8);
                string field = null;
                var value = new List<string>();
                void Flush() { if (field != null) page.Fields[field] = string.Join("\n", value).Trim(); }
                foreach (var line in page.FileText.Replace("\r\n", "\n").Split('\n'))
                {
                    var m = FieldLine.Match(line);
                    if (m.Success && Headers.Contains(m.Groups[1].Value.Trim()))
                    {
                        Flush();
                        field = m.Groups[1].Value.Trim();
                        value = new List<string> { m.Groups[2].Value };
                    }
                    else if (field != null) value.Add(line);
                }
                Flush();
                var (simple, advanced) = content(page);
                page.ContentSimple = simple;
                page.ContentAdvanced = advanced;
                result[page.Name] = page;
            }
            return result;
        }
    }

    public static class Docs
    {
        public const string WarningLine = "⚠ _This content is auto-generated from tooltips._ ⚠";
        public const string UnknownObject = "This is an unknown object which isn't available in Grasshopper at the moment.";
        /// <summary>The name of the documentation portal page (a generated topic).</summary>
        public const string PortalName = "Welcome";

        static readonly Dictionary<string, Spec> _autoSpecs = new Dictionary<string, Spec>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Topic> _autoTopics = new Dictionary<string, Topic>(StringComparer.OrdinalIgnoreCase);

        public static Database Database { get; private set; }

        /// <summary>Opens the documentation database in a folder and generates the portal page.</summary>
        internal static void Load(string folder)
        {
            Database = new Database(folder);
            Database.UpdateFiles();
            _autoSpecs.Clear();
            _autoTopics.Clear();
            _autoTopics[PortalName] = Portal();
        }

        /// <summary>The help page of a component, term or topic: its text, also shown in a help window.</summary>
        public static string OpenPage(string name)
        {
            string text = PageText(name);
            try { Editor.Instance?.ShowHelp(name, text); } catch { }
            return text;
        }

        static string PageText(string name)
        {
            var db = Database;
            if (db != null)
            {
                if (db.Specs.TryGetValue(name, out var s)) return s.Text;
                if (db.Topics.TryGetValue(name, out var t)) return t.Text;
                if (db.Terms.TryGetValue(name, out var w)) return w.Text;
            }
            if (_autoTopics.TryGetValue(name, out var topic)) return topic.Text;
            var proxy = ObjectProxies.Find(name);
            string key = proxy?.Original.Name ?? name;
            if (!_autoSpecs.TryGetValue(key, out var spec))
            {
                spec = new Spec(key) { ContentSimple = proxy == null ? WarningLine + "\n\n" + UnknownObject + "\n" : AutoContent(proxy) };
                _autoSpecs[key] = spec;
            }
            return spec.Text;
        }

        /// <summary>Help text made from the library entry's tooltips.</summary>
        static string AutoContent(ObjectProxy proxy)
        {
            var sb = new StringBuilder(WarningLine + "\n\n" + proxy.Original.Info + "\n");
            void Ports(string title, IReadOnlyList<Nomen> ports)
            {
                if (ports.Count == 0) return;
                sb.Append("\n" + title + "\n");
                for (int i = 0; i < ports.Count; i++) sb.Append($"{i + 1}. *{ports[i].Name}* → {ports[i].Info}\n");
            }
            Ports("Input parameters:", proxy.Inputs);
            Ports("Output parameters:", proxy.Outputs);
            return sb.ToString();
        }

        /// <summary>The generated documentation portal, linking the pages in the database.</summary>
        static Topic Portal()
        {
            string Links(IEnumerable<string> names) => string.Join(", ", names.Select(n => "[" + n + "]"));
            var db = Database;
            return new Topic(PortalName)
            {
                ContentSimple =
                    "Welcome to the [GH] documentation portal. " +
                    "Here you can read about individual component _specifications_, what they're good for, what their drawbacks and alternatives are, and explore some example files. " +
                    "To get started, have a look at the specifications for " + Links(ObjectProxies.Proxies.Take(3).Select(p => p.Original.Name)) + ".\n\n" +
                    "The documentation also provides a set of in-depth _topics_ about various important subjects, both theoretical and pragmatic. For example there are detailed discussions " +
                    "about " + Links(db.Topics.Keys) + ".\n\n" +
                    "Finally, we try hard to add a glossary entry for every uncommon word used in the documentation, so if there's a word you're not sure about, you can always try hovering over it to see whether it links to a glossary term. Nobody would expect you to remember the exact details of " +
                    Links(db.Terms.Keys) + ".\n",
                ContentAdvanced =
                    "Component Specifications\n" + Links(db.Specs.Keys) + "\n\n" +
                    "In-Depth Topics\n" + Links(db.Topics.Keys) + "\n\n" +
                    "Glossary Terms\n" + Links(db.Terms.Keys) + "\n" +
                    "Include all glossary term files in the browser.\n"
            };
        }
    }
}
