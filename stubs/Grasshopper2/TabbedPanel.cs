// Stand-in for Grasshopper 2's tabbed component panel (Grasshopper2.UI.TabbedPanel in Grasshopper2.dll):
// the tab control, its organisation (chapters → sections → items) and the user's saved chapter order.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.UI.Icon;
using ED = Eto.Drawing;
using EF = Eto.Forms;

namespace Grasshopper2.UI.TabbedPanel
{
    public sealed class CompositionItem
    {
        public CompositionItem(Nomen nomen, IIcon icon, Guid id) { Nomen = nomen; Icon = icon; Id = id; }
        public Nomen Nomen { get; }
        public IIcon Icon { get; }
        public Guid Id { get; }
    }

    public sealed class CompositionSection
    {
        public CompositionSection(string name, CompositionItem[] items) { Name = name; Items = items ?? new CompositionItem[0]; }
        public string Name { get; }
        public CompositionItem[] Items { get; }
    }

    public sealed class CompositionChapter
    {
        public CompositionChapter(string name, Grasshopper2.Prose.Text english, ED.Color colour, CompositionSection[] sections)
        {
            Name = name;
            English = english ?? name;
            Colour = colour;
            Sections = sections ?? new CompositionSection[0];
        }

        public string Name { get; }
        public Grasshopper2.Prose.Text English { get; }
        public ED.Color Colour { get; }
        public CompositionSection[] Sections { get; }
    }

    /// <summary>How the panel is organised: chapters (tabs), each with sections of items.</summary>
    public sealed class Composition
    {
        static readonly ED.Color[] Palette =
        {
            ED.Color.FromArgb(0x5B, 0x8D, 0xD6), ED.Color.FromArgb(0xD6, 0x8A, 0x5B), ED.Color.FromArgb(0x6B, 0xB5, 0x6B),
            ED.Color.FromArgb(0xB5, 0x6B, 0xB5), ED.Color.FromArgb(0xC9, 0xB2, 0x4A), ED.Color.FromArgb(0x7A, 0x7A, 0x7A),
        };

        public Composition(CompositionChapter[] chapters) { Chapters = chapters ?? new CompositionChapter[0]; }

        public CompositionChapter[] Chapters { get; }

        /// <summary>Groups items by Nomen.Chapter then Nomen.Section, both sorted by ordinal name.</summary>
        public static Composition FromItems<T>(IEnumerable<T> items, Func<T, Nomen> nomen, Func<T, IIcon> icon, Func<T, Guid> id)
        {
            var all = items.Where(i => i != null && nomen(i) != null)
                .Select(i => new CompositionItem(nomen(i), icon(i), id(i))).ToList();
            var chapters = all.GroupBy(i => i.Nomen.Chapter).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select((g, index) => new CompositionChapter(g.Key, g.Key, Palette[index % Palette.Length],
                    g.GroupBy(i => i.Nomen.Section).OrderBy(s => s.Key, StringComparer.Ordinal)
                        .Select(s => new CompositionSection(s.Key, s.ToArray())).ToArray()))
                .ToArray();
            return new Composition(chapters);
        }
    }

    /// <summary>The user's saved chapter order; chapters it does not name keep their place after it.</summary>
    public sealed class Rules
    {
        public static readonly Rules Empty = new Rules();

        public Rules(params string[] chapterOrder) { ChapterOrder = chapterOrder ?? new string[0]; }

        public IReadOnlyList<string> ChapterOrder { get; }
        public bool IsEmpty => ChapterOrder.Count == 0;

        internal Composition Apply(Composition composition)
        {
            if (composition == null || IsEmpty) return composition;
            var ordered = ChapterOrder.Select(n => composition.Chapters.FirstOrDefault(c => c.Name == n))
                .Where(c => c != null).ToList();
            ordered.AddRange(composition.Chapters.Where(c => !ordered.Contains(c)));
            return new Composition(ordered.ToArray());
        }
    }

    /// <summary>The tabbed panel: shows an organisation built from a source of proxies.</summary>
    public sealed class TabControl : EF.Drawable
    {
        readonly Func<Composition> _source;
        Composition _organisationʺ;

        public TabControl(Func<Composition> source)
        {
            _source = source;
            LoadedRules = Rules.Empty;
        }

        /// <summary>The saved user order; applied to every organisation that is set.</summary>
        public Rules LoadedRules { get; set; }

        public Composition Organisation
        {
            get
            {
                if (_organisationʺ == null) ApplyLoadedRules();
                return _organisationʺ;
            }
            set
            {
                _organisationʺ = (LoadedRules ?? Rules.Empty).Apply(value);
                Invalidate();
            }
        }

        /// <summary>(Re)builds the organisation from the source, ordered by the loaded rules.</summary>
        public void ApplyLoadedRules()
        {
            _organisationʺ = (LoadedRules ?? Rules.Empty).Apply(_source?.Invoke() ?? new Composition(null));
            Invalidate();
        }
    }
}
