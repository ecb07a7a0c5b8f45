// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): only the members the add-in calls.
// The Editor answers prompts from the document's text reader, one line per answer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001,
    }

    public enum SamplerStatus
    {
        OK = 0,
        NoChange = 1,
        Cancel = 2,
    }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 128,
    }

    public class Keyword
    {
        internal Keyword(string globalName, string localName)
        {
            GlobalName = globalName;
            LocalName = localName;
        }

        public string GlobalName { get; set; }
        public string LocalName { get; set; }
    }

    public class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> items = new List<Keyword>();

        internal KeywordCollection()
        {
        }

        public string Default { get; set; }
        public int Count { get { return items.Count; } }
        public void Add(string globalAndLocalName) { items.Add(new Keyword(globalAndLocalName, globalAndLocalName)); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        // A keyword by its name or a unique start of it, in any case.
        internal Keyword Match(string word)
        {
            Func<string, bool> same = n => string.Equals(n, word, StringComparison.OrdinalIgnoreCase);
            Keyword k = items.FirstOrDefault(x => same(x.GlobalName) || same(x.LocalName));
            if (k != null) return k;
            List<Keyword> starts = items.Where(x => x.GlobalName.StartsWith(word, StringComparison.OrdinalIgnoreCase) ||
                x.LocalName.StartsWith(word, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string messageAndKeywords) : base(messageAndKeywords)
        {
        }

        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message)
        {
        }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> allowed = new List<KeyValuePair<Type, bool>>();
        internal string reject;

        public PromptEntityOptions(string message) : base(message)
        {
        }

        public void SetRejectMessage(string message) { reject = message; }
        /// <summary>
        /// Adding an allowed class before SetRejectMessage is accepted here, whereas AutoCAD throws
        /// when AddAllowedClass is called without a reject message set first.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) { allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch)); }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string question) : base(question)
        {
        }

        public string Filter { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value) : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string stringResult, ObjectId id) : base(status, stringResult)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string stringResult) : base(status, stringResult)
        {
        }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable
    {
        readonly List<SelectedObject> items;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            items = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public ObjectId[] GetObjectIds() { return items.Select(s => s.ObjectId).ToArray(); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    // Only code 0 (the DXF name, or a comma list of them) is honoured; other codes pass everything.
    public class SelectionFilter
    {
        readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value)
        {
            values = value ?? new TypedValue[0];
        }

        internal bool Passes(Entity e)
        {
            return values.Where(v => v.TypeCode == 0).All(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)
                .Split(',').Any(n => n.Trim() == "*" || string.Equals(n.Trim(), e.DxfName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public abstract class JigPromptOptions
    {
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; }
        public UserInputControls UserInputControls { get; set; }
    }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions(string message)
        {
            Message = message;
        }

        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public abstract class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
    }

    // AutoCAD declares Sampler and WorldDraw protected; protected internal lets Editor.Drag call them,
    // and an add-in still overrides them as protected.
    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
    }

    public abstract class DrawJig : Jig
    {
        protected internal abstract bool WorldDraw(WorldDraw draw);
    }

    public sealed class Editor
    {
        readonly TextReader input;
        readonly TextWriter output;
        readonly bool echo;

        internal Editor(Document document, TextReader input, TextWriter output)
        {
            Document = document;
            this.input = input;
            this.output = output;
            // A transcript of piped input should read like a session, so answers are echoed.
            echo = !ReferenceEquals(input, Console.In) || Console.IsInputRedirected;
        }

        public Document Document { get; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message)
        {
            output.Write(message);
        }

        // Shows the prompt and reads one answer: null for end of input or ESC.
        string Ask(string message, KeywordCollection keywords)
        {
            string m = (message ?? "").TrimStart('\r', '\n').TrimEnd();
            if (m.EndsWith(":")) m = m.Substring(0, m.Length - 1);
            var text = new System.Text.StringBuilder("\n").Append(m);
            if (keywords != null && keywords.Count > 0 && !m.Contains("["))
            {
                text.Append(" [").Append(string.Join("/", keywords.Cast<Keyword>().Select(k => k.LocalName))).Append(']');
            }
            if (keywords != null && !string.IsNullOrEmpty(keywords.Default)) text.Append(" <").Append(keywords.Default).Append('>');
            output.Write(text.Append(": ").ToString());
            output.Flush();
            string line = input.ReadLine();
            if (line == null) return null;
            if (echo) output.Write(line);
            line = line.Trim();
            return line.Equals("ESC", StringComparison.OrdinalIgnoreCase) ? null : line;
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message, options.Keywords);
                if (a == null) return new PromptResult(PromptStatus.Cancel, "");
                // An empty answer gives None here whatever AllowNone and Keywords.Default say,
                // while AutoCAD refuses an empty answer when AllowNone is false and returns the
                // default keyword when one is set.
                if (a.Length == 0) return new PromptResult(PromptStatus.None, "");
                Keyword k = options.Keywords.Match(a);
                if (k != null) return new PromptResult(PromptStatus.OK, k.GlobalName);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptPointResult GetPoint(string message)
        {
            return GetPoint(new PromptPointOptions(message));
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            return AskPoint(options.Message, options.Keywords);
        }

        internal PromptPointResult AskPoint(string message, KeywordCollection keywords)
        {
            while (true)
            {
                string a = Ask(message, keywords);
                if (a == null) return new PromptPointResult(PromptStatus.Cancel, "", Point3d.Origin);
                if (a.Length == 0) return new PromptPointResult(PromptStatus.None, "", Point3d.Origin);
                Keyword k = keywords.Match(a);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, k.GlobalName, Point3d.Origin);
                // Only absolute coordinates "x,y" or "x,y,z" are read here; a two-part answer gets
                // z 0, and AutoCAD's relative "@" and polar "<" entries are not understood.
                string[] parts = a.Split(',');
                var v = new double[3];
                bool ok = parts.Length == 2 || parts.Length == 3;
                for (int i = 0; ok && i < parts.Length; i++)
                    ok = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                if (ok) return new PromptPointResult(PromptStatus.OK, "", new Point3d(v[0], v[1], v[2]));
                WriteMessage("\nInvalid point.");
            }
        }

        // An entity of model space, not erased, named by its handle (hex, as LIST prints it).
        Entity FindEntity(string handle)
        {
            long h;
            if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out h)) return null;
            Database db = Document.Database;
            try
            {
                var e = db.GetObjectId(false, new Handle(h), 0).Target as Entity;
                return e != null && !e.IsErased && db.ModelSpace.entities.Contains(e) ? e : null;
            }
            catch (Runtime.Exception)
            {
                return null;
            }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message, options.Keywords);
                if (a == null) return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null);
                if (a.Length == 0) return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null);
                Keyword k = options.Keywords.Match(a);
                if (k != null) return new PromptEntityResult(PromptStatus.Keyword, k.GlobalName, ObjectId.Null);
                Entity e = FindEntity(a);
                if (e == null)
                    WriteMessage("\n*Invalid selection*");
                else if (options.allowed.Count > 0 && !options.allowed.Any(c => c.Value ? c.Key == e.GetType() : c.Key.IsInstanceOfType(e)))
                    WriteMessage(options.reject ?? "\n*Invalid selection*");
                else
                    return new PromptEntityResult(PromptStatus.OK, "", e.ObjectId);
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            return GetSelection(options, null);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            while (true)
            {
                string a = Ask(options.MessageForAdding ?? "Select objects", null);
                if (a == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                // Only handles separated by spaces or commas are read here; AutoCAD's selection
                // modes such as a window, Last or ALL are not understood.
                List<Entity> found = a.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(FindEntity).ToList();
                // As in AutoCAD, a word that names no entity is refused and the prompt asked again; only an empty
                // line, or entities the filter drops, end it with nothing selected.
                if (found.Contains(null))
                {
                    WriteMessage("\n*Invalid selection*");
                    continue;
                }
                List<ObjectId> ids = found.Where(e => filter == null || filter.Passes(e)).Select(e => e.ObjectId).Distinct().ToList();
                return ids.Count == 0
                    ? new PromptSelectionResult(PromptStatus.Error, null)
                    : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
            }
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            // No file dialog opens and Filter is never applied; the typed line, with surrounding
            // quotes removed, is returned as the file name.
            string a = Ask(options.Message, null);
            if (a == null) return new PromptFileNameResult(PromptStatus.Cancel, "");
            a = a.Trim('"');
            return new PromptFileNameResult(a.Length == 0 ? PromptStatus.None : PromptStatus.OK, a);
        }

        // One sample per call: the jig asks its point once, and a point gets one (invisible) redraw.
        public PromptResult Drag(Jig jig)
        {
            var prompts = new EditorJigPrompts(this);
            SamplerStatus s = jig.Sampler(prompts);
            PromptPointResult r = prompts.Answer;
            if (r == null) return new PromptResult(s == SamplerStatus.Cancel ? PromptStatus.Cancel : PromptStatus.OK, "");
            var draw = jig as DrawJig;
            if (r.Status == PromptStatus.OK && draw != null) draw.WorldDraw(new NullWorldDraw());
            return new PromptResult(r.Status, r.StringResult);
        }

        sealed class EditorJigPrompts : JigPrompts
        {
            readonly Editor editor;

            public EditorJigPrompts(Editor editor)
            {
                this.editor = editor;
            }

            public PromptPointResult Answer { get; private set; }

            public override PromptPointResult AcquirePoint(JigPromptPointOptions options)
            {
                // BasePoint, UseBasePoint and UserInputControls are ignored here, whereas AutoCAD
                // draws a rubber-band line from the base point while the point is dragged.
                return Answer = editor.AskPoint(options.Message, options.Keywords);
            }
        }

        sealed class NullWorldDraw : WorldDraw
        {
        }
    }
}
