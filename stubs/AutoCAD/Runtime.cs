// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): only the members the add-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        KeyNotFound,
        UnknownHandle,
        InvalidInput,
        OnLockedLayer,
        WasErased,
        DuplicateKey,
        RegappIdNotFound,
        NotInDatabase,
    }

    public class Exception : System.Exception
    {
        // The message names the status, as AutoCAD's does (e.g. "eKeyNotFound").
        public Exception(ErrorStatus value) : this(value, "e" + value)
        {
        }

        public Exception(ErrorStatus value, string message) : base(message)
        {
            ErrorStatus = value;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 2,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        // The host runs every command alike, so the flags are not kept.
        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    // There is no status bar here, so the meter shows nothing.
    public class ProgressMeter : IDisposable
    {
        public void Start(string displayString) { }
        public void SetLimit(int max) { }
        public void MeterProgress() { }
        public void Stop() { }
        public void Dispose() { }
    }
}
