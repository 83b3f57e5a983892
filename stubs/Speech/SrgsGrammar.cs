// Stand-in for System.Speech's SRGS grammar classes (System.Speech.Recognition.SrgsGrammar), which
// Mono does not have. The elements build a grammar as the program writes it and match it against
// the words heard (see Recognition.cs): phrases, one-of lists, repeats, rule references and garbage.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace System.Speech.Recognition.SrgsGrammar
{
    public enum SrgsPhoneticAlphabet { Sapi }

    public abstract class SrgsElement
    {
        // Every way this element can take the words from heard[at] on.
        internal abstract IEnumerable<Hit> Match(string[] heard, int at);
    }

    /// One way of matching: where it ends, the text it gives and how many of the words were the
    /// grammar's own (not garbage).
    internal sealed class Hit
    {
        public readonly int End, Real;
        public readonly string Text;
        public Hit(int end, string text, int real) { End = end; Text = text; Real = real; }

        Hit Then(Hit next)
        {
            return new Hit(next.End, Text.Length == 0 ? next.Text : next.Text.Length == 0 ? Text : Text + " " + next.Text, Real + next.Real);
        }

        // Keeps, for each end, the hit with the most real words.
        static void Keep(Dictionary<int, Hit> hits, Hit h)
        {
            if (!hits.TryGetValue(h.End, out var old) || h.Real > old.Real) hits[h.End] = h;
        }

        public static IEnumerable<Hit> Sequence(IEnumerable<SrgsElement> parts, string[] heard, int at)
        {
            return Repeat(parts, 1, 1, heard, at);
        }

        // The parts in order, from min to max times.
        public static IEnumerable<Hit> Repeat(IEnumerable<SrgsElement> parts, int min, int max, string[] heard, int at)
        {
            var all = new Dictionary<int, Hit>();
            var cur = new Dictionary<int, Hit> { [at] = new Hit(at, "", 0) };
            if (min == 0) Keep(all, cur[at]);
            for (int i = 1; i <= max && cur.Count > 0; i++)
            {
                foreach (var p in parts)
                {
                    var next = new Dictionary<int, Hit>();
                    foreach (var c in cur.Values)
                        foreach (var h in p.Match(heard, c.End)) Keep(next, c.Then(h));
                    cur = next;
                }
                if (i >= min) foreach (var c in cur.Values) Keep(all, c);
            }
            return all.Values;
        }

        public static IEnumerable<Hit> Words(string written, string[] heard, int at)
        {
            var w = Split(written);
            if (at + w.Length <= heard.Length && w.Select((x, i) => x == heard[at + i]).All(b => b))
                yield return new Hit(at + w.Length, string.Join(" ", written.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), w.Length);
        }

        // One or more of any words, shown as "...".
        public static IEnumerable<Hit> Any(string[] heard, int at)
        {
            for (int e = at + 1; e <= heard.Length; e++) yield return new Hit(e, "...", 0);
        }

        // Lowercase words; apostrophes dropped, other punctuation separates words.
        public static string[] Split(string s)
        {
            return new string(s.ToLowerInvariant().Where(c => c != '\'').Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class SrgsItem : SrgsElement
    {
        readonly SrgsElement[] _elements;
        int _min = 1, _max = 1;
        public SrgsItem(string text) : this(new SrgsText(text)) { }
        public SrgsItem(params SrgsElement[] elements) { _elements = elements; }
        public void SetRepeat(int minRepeat, int maxRepeat) { _min = minRepeat; _max = maxRepeat; }
        internal override IEnumerable<Hit> Match(string[] heard, int at) { return Hit.Repeat(_elements, _min, _max, heard, at); }
    }

    public class SrgsOneOf : SrgsElement
    {
        readonly SrgsItem[] _items;
        public SrgsOneOf(params SrgsItem[] items) { _items = items; }
        internal override IEnumerable<Hit> Match(string[] heard, int at) { return _items.SelectMany(i => i.Match(heard, at)); }
    }

    public class SrgsText : SrgsElement
    {
        readonly string _text;
        public SrgsText(string text) { _text = text; }
        internal override IEnumerable<Hit> Match(string[] heard, int at) { return Hit.Words(_text, heard, at); }
    }

    public class SrgsToken : SrgsElement
    {
        readonly string _text;
        public SrgsToken(string text) { _text = text; }
        // Only words are heard here, so how the token sounds does not change what matches.
        public string Pronunciation { get; set; }
        internal override IEnumerable<Hit> Match(string[] heard, int at) { return Hit.Words(_text, heard, at); }
    }

    public class SrgsRule
    {
        readonly SrgsElement[] _elements;
        public SrgsRule(string id, params SrgsElement[] elements) { _elements = elements; }
        internal IEnumerable<Hit> Match(string[] heard, int at) { return Hit.Sequence(_elements, heard, at); }
    }

    public class SrgsRuleRef : SrgsElement
    {
        readonly SrgsRule _rule;   // null for garbage
        public SrgsRuleRef(SrgsRule rule) { _rule = rule; }
        /// Any speech that is not in the grammar: one or more words.
        public static readonly SrgsRuleRef Garbage = new SrgsRuleRef(null);
        internal override IEnumerable<Hit> Match(string[] heard, int at) { return _rule == null ? Hit.Any(heard, at) : _rule.Match(heard, at); }
    }

    public class SrgsRulesCollection : Collection<SrgsRule>
    {
        public void Add(params SrgsRule[] rules) { foreach (var r in rules) base.Add(r); }
    }

    public class SrgsDocument
    {
        public CultureInfo Culture { get; set; }
        public SrgsPhoneticAlphabet PhoneticAlphabet { get; set; }
        public SrgsRulesCollection Rules { get; } = new SrgsRulesCollection();
        public SrgsRule Root { get; set; }
    }
}
