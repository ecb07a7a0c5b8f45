// Stand-in for AutoCAD's command line: one document, the add-in's [CommandMethod]s, and PLINE, LINE and LIST.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public sealed class Host
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        readonly TextReader input;
        readonly TextWriter output;
        readonly bool echo;
        readonly Dictionary<string, Action> commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        // As in AutoCAD, a command class is created once per document and then reused.
        readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public Host(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
            echo = !ReferenceEquals(input, Console.In) || Console.IsInputRedirected;
            Document = new Document(input, output);
            AcadApp.DocumentManager.MdiActiveDocument = Document;
            commands["PLINE"] = Pline;
            commands["LINE"] = Line;
            commands["LIST"] = List;
            Assembly addIn = Assembly.Load("WelmeDor");
            foreach (Type t in addIn.GetTypes())
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    foreach (CommandMethodAttribute a in m.GetCustomAttributes<CommandMethodAttribute>())
                        commands[a.GlobalName] = () => Invoke(m);
                }
            }
        }

        public Document Document { get; }

        public void Run()
        {
            while (true)
            {
                output.Write("\nCommand: ");
                output.Flush();
                string line = input.ReadLine();
                if (line == null) break;
                if (echo) output.Write(line);
                string name = line.Trim();
                // Empty input only prompts again here, whereas AutoCAD repeats the last command on
                // Enter.
                if (name.Length == 0 || name.Equals("ESC", StringComparison.OrdinalIgnoreCase)) continue;
                Action command;
                // The name is looked up exactly as typed. AutoCAD also accepts a leading
                // underscore or period, as in _LINE, which this host reports as unknown.
                if (!commands.TryGetValue(name, out command))
                {
                    output.Write("\nUnknown command \"" + name.ToUpperInvariant() + "\".");
                    continue;
                }
                try
                {
                    command();
                }
                catch (System.Exception e)
                {
                    // AutoCAD would show an error dialog; here it is one line, and the session goes on.
                    if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    output.Write("\n" + e.GetType().Name + " in " + name.ToUpperInvariant() + ": " + e.Message.Replace('\n', ' '));
                }
            }
            output.WriteLine();
            output.Flush();
        }

        void Invoke(MethodInfo m)
        {
            object target = null;
            if (!m.IsStatic && !instances.TryGetValue(m.DeclaringType, out target))
            {
                target = Activator.CreateInstance(m.DeclaringType);
                instances[m.DeclaringType] = target;
            }
            m.Invoke(target, null);
        }

        void Pline()
        {
            Editor ed = Document.Editor;
            PromptPointResult r = ed.GetPoint("\nSpecify start point");
            if (r.Status != PromptStatus.OK) return;
            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(r.Value.X, r.Value.Y), 0, 0, 0);
            pl.Elevation = r.Value.Z;
            while (true)
            {
                var opts = new PromptPointOptions("\nSpecify next point or");
                opts.Keywords.Add("Close");
                r = ed.GetPoint(opts);
                if (r.Status != PromptStatus.OK) break;
                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(r.Value.X, r.Value.Y), 0, 0, 0);
            }
            pl.Closed = r.Status == PromptStatus.Keyword;
            // As in AutoCAD, what was drawn before Enter or ESC stays.
            if (pl.NumberOfVertices >= 2) Append(pl);
        }

        /// <summary>
        /// This draws a single segment only. AutoCAD's LINE keeps asking for further points until
        /// Enter and makes one Line per segment.
        /// </summary>
        void Line()
        {
            Editor ed = Document.Editor;
            PromptPointResult a = ed.GetPoint("\nSpecify first point");
            if (a.Status != PromptStatus.OK) return;
            PromptPointResult b = ed.GetPoint("\nSpecify next point");
            if (b.Status == PromptStatus.OK) Append(new Line(a.Value, b.Value));
        }

        void Append(Entity e)
        {
            Database db = Document.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                e.SetDatabaseDefaults(db);
                space.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Every entity in the current space is listed without a prompt, whereas AutoCAD's LIST
        /// first asks the user to select objects.
        /// </summary>
        void List()
        {
            Database db = Document.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                int n = 0;
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    Document.Editor.WriteMessage("\n" + e.Handle + "  " + Describe(e));
                    n++;
                }
                if (n == 0) Document.Editor.WriteMessage("\nNo objects.");
                tr.Commit();
            }
        }

        static string Describe(Entity e)
        {
            string head = "  layer " + e.Layer + "  ";
            var pl = e as Polyline;
            if (pl != null)
            {
                var pts = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i));
                return "LWPOLYLINE" + head + Points(pts) + (pl.Closed ? " closed" : "");
            }
            var line = e as Line;
            if (line != null)
                return "LINE" + head + Points(new[] { new Point2d(line.StartPoint.X, line.StartPoint.Y), new Point2d(line.EndPoint.X, line.EndPoint.Y) });
            var hatch = e as Hatch;
            if (hatch != null)
                return "HATCH" + head + hatch.NumberOfLoops + " loop(s)" + (hatch.NumberOfLoops > 0 ? ": " + Points(hatch.Loops[0]) : "");
            var text = e as MText;
            if (text != null) return "MTEXT" + head + string.Join(" | ", text.Text.Split('\n'));
            return e.GetType().Name.ToUpperInvariant() + head;
        }

        static string Points(IEnumerable<Point2d> pts)
        {
            // At most three decimals; adding 0.0 turns a rounded -0 into 0.
            return string.Join(" ", pts.Select(p => (Math.Round(p.X, 3) + 0.0).ToString("0.###", IC) + "," +
                (Math.Round(p.Y, 3) + 0.0).ToString("0.###", IC)));
        }
    }
}
