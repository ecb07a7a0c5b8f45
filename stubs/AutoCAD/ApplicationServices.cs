// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices): only the members the add-in calls,
// plus the host-facing Document constructor.
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        // Host-facing (AutoCAD opens documents itself): a new empty drawing whose editor talks to input/output.
        public Document(TextReader input, TextWriter output)
        {
            Database = new Database(true, false);
            Editor = new Editor(this, input, output);
        }

        public Editor Editor { get; }
        public Database Database { get; }
    }

    public sealed class DocumentCollection
    {
        internal DocumentCollection()
        {
        }

        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
