using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;

namespace WelmeDor.Tests
{
    // The add-in in the stand-in host, on default settings, answering its prompts from
    // lines the test types.
    sealed class Session : IDisposable
    {
        sealed class Lines : TextReader
        {
            public readonly Queue<string> Queue = new Queue<string>();
            public override string ReadLine() { return Queue.Count > 0 ? Queue.Dequeue() : null; }
            public override int Peek() { return -1; }
        }

        readonly Lines input = new Lines();
        readonly StringWriter output = new StringWriter();
        readonly SettingsScope scope = new SettingsScope();
        readonly Host host;

        public Session() { host = new Host(input, output); }

        public Database Db { get { return host.Document.Database; } }

        // Runs the typed lines to their end and gives what was printed meanwhile.
        public string Type(params string[] lines)
        {
            int from = output.GetStringBuilder().Length;
            foreach (string l in lines) input.Queue.Enqueue(l);
            host.Run();
            return output.ToString().Substring(from);
        }

        // Draws a closed outline and gives its handle.
        public string Outline(params string[] corners)
        {
            Type(new[] { "PLINE" }.Concat(corners).Concat(new[] { "C" }).ToArray());
            return Entities().Last().Handle.ToString();
        }

        public List<Entity> Entities()
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                return space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        public List<Entity> Generated() { return Entities().Where(e => e.Layer.StartsWith(WelmeDor.Core.Layers.Prefix)).ToList(); }

        public Polyline Boundary(string handle) { return (Polyline)Entities().Single(e => e.Handle.ToString() == handle); }

        // The boundary's link as WriteLink stores it: corridor, mirror, type, group, rank, style.
        public object[] Link(string handle)
        {
            ResultBuffer rb = Boundary(handle).GetXDataForApplication("WELMEDOR");
            return rb == null ? null : rb.AsArray().Select(v => v.Value).ToArray();
        }

        public void Dispose() { scope.Dispose(); }
    }
}
