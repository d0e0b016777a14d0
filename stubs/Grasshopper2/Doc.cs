// Stand-in for Grasshopper 2's documents, document objects, components and parameters (Grasshopper2.dll).
// Documents are plain text files (*.gh2txt): "component <LibraryName>" or "param <Name>|<Info>" per line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.Framework;
using Grasshopper2.Parameters;
using Grasshopper2.UI;

namespace Grasshopper2.Doc
{
    public interface IDocumentObject
    {
        Guid InstanceId { get; }
        Nomen Nomen { get; }
        /// <summary>Changes name and/or info; a null argument keeps that part.</summary>
        void ModifyNameAndInfo(string name, string info);
    }

    /// <summary>Common implementation of document objects; remembers the original (English) name.</summary>
    public abstract class DocumentObject : IDocumentObject
    {
        protected DocumentObject(Nomen nomen)
        {
            Nomen = nomen;
            OriginalName = nomen.Name;
        }

        public Guid InstanceId { get; } = Guid.NewGuid();
        public Nomen Nomen { get; private set; }
        internal string OriginalName { get; }

        public void ModifyNameAndInfo(string name, string info)
        {
            var n = Nomen;
            if (name != null) n = n.WithName(name);
            if (info != null) n = n.WithInfo(info);
            Nomen = n;
            try { Editor.Instance?.Canvas?.Invalidate(); } catch { }
        }

        internal bool IsNamed(string name) =>
            string.Equals(Nomen.Name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(OriginalName, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The objects of a document.</summary>
    public sealed class DocumentObjects
    {
        readonly List<IDocumentObject> _items = new List<IDocumentObject>();
        internal void Add(IDocumentObject obj) { lock (_items) _items.Add(obj); }
        IDocumentObject[] Snapshot() { lock (_items) return _items.ToArray(); }

        /// <summary>The number of top-level objects.</summary>
        public int Count { get { lock (_items) return _items.Count; } }
        /// <summary>Every top-level object, each component followed by its ports (secondary objects).</summary>
        public IEnumerable<IDocumentObject> PrimaryAndSecondary =>
            Snapshot().SelectMany(o => new[] { o }.Concat(o is Component c ? c.Parameters : Enumerable.Empty<IDocumentObject>()));
        /// <summary>Every top-level object in solution order.</summary>
        public IEnumerable<IDocumentObject> Forwards => Snapshot();
    }

    public sealed class Document
    {
        static readonly List<Document> _all = new List<Document>();

        /// <summary>Every open document (a snapshot, safe to enumerate from any thread).</summary>
        public static IReadOnlyList<Document> AllDocuments { get { lock (_all) return _all.ToArray(); } }

        public Document(string path = null) { Path = path; }

        public string Path { get; }
        public string Name => Path == null ? "Untitled" : System.IO.Path.GetFileName(Path);
        public DocumentObjects Objects { get; } = new DocumentObjects();

        /// <summary>Reads a document file, adds it to AllDocuments and shows it on the canvas.</summary>
        public static Document Open(string path)
        {
            var doc = new Document(System.IO.Path.GetFullPath(path));
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int sp = line.IndexOf(' ');
                string kind = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                if (kind == "component") doc.Objects.Add(Component.FromLibrary(rest));
                else if (kind == "param")
                {
                    var f = rest.Split(new[] { '|' }, 2);
                    doc.Objects.Add(new Parameter(new Nomen(f[0].Trim(), f.Length > 1 ? f[1].Trim() : "")));
                }
                else throw new InvalidDataException("Unknown line in " + path + ": " + line);
            }
            Add(doc);
            return doc;
        }

        internal static void Add(Document doc)
        {
            lock (_all) _all.Add(doc);
            var canvas = Editor.Instance?.Canvas;
            if (canvas != null) canvas.Document = doc;
        }
    }
}

namespace Grasshopper2.Parameters
{
    public interface IParameter : Grasshopper2.Doc.IDocumentObject { }

    /// <summary>A loose parameter, or an input/output port of a component.</summary>
    public sealed class Parameter : Grasshopper2.Doc.DocumentObject, IParameter
    {
        public Parameter(Nomen nomen, Component owner = null) : base(nomen) { Owner = owner; }
        public Component Owner { get; }
    }
}

namespace Grasshopper2.Components
{
    public class Component : Grasshopper2.Doc.DocumentObject
    {
        public Component(Nomen nomen, IEnumerable<Nomen> inputs, IEnumerable<Nomen> outputs) : base(nomen)
        {
            Inputs = inputs.Select(n => (IParameter)new Parameter(n, this)).ToArray();
            Outputs = outputs.Select(n => (IParameter)new Parameter(n, this)).ToArray();
        }

        public IReadOnlyList<IParameter> Inputs { get; }
        public IReadOnlyList<IParameter> Outputs { get; }
        /// <summary>Inputs then outputs.</summary>
        public IEnumerable<IParameter> Parameters => Inputs.Concat(Outputs);
        internal ObjectProxy Proxy { get; private set; }

        /// <summary>A new component from the library entry with that English name.</summary>
        internal static Component FromLibrary(string name)
        {
            var proxy = ObjectProxies.Find(name);
            if (proxy == null)
                return new Component(new Nomen(name, Documentation.Docs.UnknownObject), new Nomen[0], new Nomen[0]);
            return new Component(proxy.Original, proxy.Inputs, proxy.Outputs) { Proxy = proxy };
        }
    }
}
