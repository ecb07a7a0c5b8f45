// Entry point of the stand-in AutoCAD host: a command line on the console (stdin may be piped).
namespace AcadHost
{
    public static class Program
    {
        public static void Main()
        {
            new Host(System.Console.In, System.Console.Out).Run();
        }
    }
}
