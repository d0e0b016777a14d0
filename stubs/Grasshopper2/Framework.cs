// Stand-in for Grasshopper 2's framework types (Grasshopper2.dll): plug-in base class, library proxies,
// Nomen, icons, prose text, folders and settings. Written from PrisaRio's callers, not from GH2 itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

namespace Grasshopper2.Framework
{
    /// <summary>Base class of a GH2 plug-in; the host reads the metadata and calls OnLoaded.</summary>
    public abstract class Plugin
    {
        public virtual string Name => GetType().Name;
        public virtual string Info => "";
        public virtual string Author => "";
        public virtual string Contact => "";
        public virtual string Website => "";
        public virtual string Copyright => "";
        public virtual string LicenceDescription => "";
        public virtual Version Version => new Version(1, 0);
        public virtual IIcon Icon => null;
        public virtual void OnLoaded() { }
    }

    /// <summary>Shared base of library proxies: the Nomen auto-properties are declared here.</summary>
    public abstract class Proxy
    {
        protected Proxy(Nomen nomen, Guid id, IIcon icon)
        {
            Nomen = nomen;
            SearchableNomen = nomen.MakeSearchable();
            Id = id;
            Icon = icon;
        }

        public Nomen Nomen { get; private set; }
        public SearchableNomen SearchableNomen { get; private set; }
        public IIcon Icon { get; }
        public Guid Id { get; }

        /// <summary>A stable id derived from a name, so proxies keep their id between runs.</summary>
        internal static Guid IdFor(string kind, string name)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(kind + ":" + name)));
        }
    }

    /// <summary>A component in the library, with the English library entry it was made from.</summary>
    public sealed class ObjectProxy : Proxy
    {
        internal ObjectProxy(Nomen original, Nomen[] inputs, Nomen[] outputs)
            : base(original, IdFor("object", original.Name), null)
        {
            Original = original;
            Inputs = inputs;
            Outputs = outputs;
        }

        /// <summary>The English library entry (never changed by translation).</summary>
        public Nomen Original { get; }
        public IReadOnlyList<Nomen> Inputs { get; }
        public IReadOnlyList<Nomen> Outputs { get; }

        /// <summary>Parses "Name|Info|Chapter|Section|Inputs|Outputs" (ports: "Name~Info;…").</summary>
        internal static ObjectProxy Parse(string line)
        {
            var f = line.Split('|');
            if (f.Length < 4) return null;
            Nomen[] Ports(int i) => f.Length <= i ? new Nomen[0] : f[i].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '~' }, 2))
                .Select(p => new Nomen(p[0].Trim(), p.Length > 1 ? p[1].Trim() : "")).ToArray();
            return new ObjectProxy(new Nomen(f[0].Trim(), f[1].Trim(), f[2].Trim(), f[3].Trim()), Ports(4), Ports(5));
        }
    }

    public static class ObjectProxies
    {
        static ObjectProxy[] _proxies = new ObjectProxy[0];
        public static IReadOnlyList<ObjectProxy> Proxies => _proxies;

        internal static void Load(string file)
        {
            _proxies = DataLines(file).Select(ObjectProxy.Parse).Where(p => p != null).ToArray();
        }

        /// <summary>Finds a proxy by its English library name or its current name.</summary>
        internal static ObjectProxy Find(string name)
        {
            return _proxies.FirstOrDefault(p => string.Equals(p.Original.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? _proxies.FirstOrDefault(p => p.Nomen != null && p.Nomen.Name == name);
        }

        internal static IEnumerable<string> DataLines(string file)
        {
            if (!File.Exists(file)) return new string[0];
            return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
        }
    }

    /// <summary>A function in the function library.</summary>
    public sealed class FunctionProxy : Proxy
    {
        internal FunctionProxy(Nomen nomen) : base(nomen, IdFor("function", nomen.Name), null) { }
    }

    public static class FunctionProxies
    {
        static FunctionProxy[] _proxies = new FunctionProxy[0];
        public static IReadOnlyList<FunctionProxy> Proxies => _proxies;

        internal static void Load(string file)
        {
            _proxies = ObjectProxies.DataLines(file).Select(l => l.Split('|')).Where(f => f.Length >= 4)
                .Select(f => new FunctionProxy(new Nomen(f[0].Trim(), f[1].Trim(), f[2].Trim(), f[3].Trim()))).ToArray();
        }
    }
}

namespace Grasshopper2.UI
{
    /// <summary>Immutable name, description and library place of an object.</summary>
    public sealed class Nomen
    {
        public Nomen(string name, string info, string chapter = "", string section = "")
        {
            Name = name ?? "";
            Info = info ?? "";
            Chapter = chapter ?? "";
            Section = section ?? "";
        }

        public string Name { get; }
        public string Info { get; }
        public string Chapter { get; }
        public string Section { get; }

        public Nomen WithName(string name) => new Nomen(name, Info, Chapter, Section);
        public Nomen WithInfo(string info) => new Nomen(Name, info, Chapter, Section);
        public Nomen WithChapter(string chapter) => new Nomen(Name, Info, chapter, Section);
        public Nomen WithSection(string section) => new Nomen(Name, Info, Chapter, section);
        public SearchableNomen MakeSearchable() => new SearchableNomen(this);
        public override string ToString() => Name;
    }

    /// <summary>The lower-cased form of a Nomen that library search matches against.</summary>
    public sealed class SearchableNomen
    {
        public SearchableNomen(Nomen nomen)
        {
            Name = (nomen?.Name ?? "").ToLowerInvariant();
            Info = (nomen?.Info ?? "").ToLowerInvariant();
        }

        public string Name { get; }
        public string Info { get; }

        public bool Matches(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            string t = text.ToLowerInvariant();
            return Name.Contains(t) || Info.Contains(t);
        }
    }
}

namespace Grasshopper2.UI.Icon
{
    public interface IIcon
    {
        int Width { get; }
        int Height { get; }
    }

    /// <summary>Icon base; FromStream only reads a PNG's size from its IHDR chunk.</summary>
    public abstract class AbstractIcon : IIcon
    {
        public abstract int Width { get; }
        public abstract int Height { get; }

        public static IIcon FromStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var head = new byte[24];
            int read = 0, n;
            while (read < head.Length && (n = stream.Read(head, read, head.Length - read)) > 0) read += n;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (read < 24 || !sig.SequenceEqual(head.Take(8)) || System.Text.Encoding.ASCII.GetString(head, 12, 4) != "IHDR")
                throw new InvalidDataException("Not a PNG image.");
            int BigEndian(int at) => (head[at] << 24) | (head[at + 1] << 16) | (head[at + 2] << 8) | head[at + 3];
            return new PngIcon(BigEndian(16), BigEndian(20));
        }

        sealed class PngIcon : AbstractIcon
        {
            readonly int _w, _h;
            public PngIcon(int w, int h) { _w = w; _h = h; }
            public override int Width => _w;
            public override int Height => _h;
        }
    }
}

namespace Grasshopper2.Prose
{
    /// <summary>A piece of (possibly localisable) text; strings convert to it implicitly.</summary>
    public sealed class Text
    {
        public Text(string english) { English = english ?? ""; }
        public string English { get; }
        public static implicit operator Text(string s) => new Text(s);
        public override string ToString() => English;
    }
}

namespace Grasshopper2
{
    public static class Folders
    {
        /// <summary>The folder holding Terms/, Specs/ and Topics/ (set by Host.Start).</summary>
        public static string DocumentationFolder { get; set; }

        internal static string AppFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper2");
    }

    /// <summary>One GH2 setting; values live in memory and in &lt;AppData&gt;/Grasshopper2/settings.txt.</summary>
    public sealed class Setting<T>
    {
        internal Setting(string key, T fallback) { Key = key; Default = fallback; }
        public string Key { get; }
        public T Default { get; }

        public T Value
        {
            get
            {
                string s = Settings.Read(Key);
                if (s == null) return Default;
                try { return (T)Convert.ChangeType(s, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch { return Default; }
            }
            set { Settings.Write(Key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); }
        }

        public override string ToString() => Key + "=" + Value;
    }

    public static class Settings
    {
        public static readonly Setting<bool> CanvasSnapToObjects = new Setting<bool>("CanvasSnapToObjects", false);

        internal static IEnumerable<object> All => new object[] { CanvasSnapToObjects };

        static readonly object _lock = new object();
        static Dictionary<string, string> _values;

        static string FilePath => Path.Combine(Folders.AppFolder, "settings.txt");

        static Dictionary<string, string> Values()
        {
            if (_values != null) return _values;
            _values = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch { }
            return _values;
        }

        internal static string Read(string key)
        {
            lock (_lock) return Values().TryGetValue(key, out var v) ? v : null;
        }

        internal static void Write(string key, string value)
        {
            lock (_lock)
            {
                Values()[key] = value;
                try
                {
                    Directory.CreateDirectory(Folders.AppFolder);
                    File.WriteAllLines(FilePath, _values.Select(kv => kv.Key + "=" + kv.Value));
                }
                catch { }
            }
        }
    }
}
