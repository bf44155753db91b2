// Stand-in for the runspace API of the PowerShell engine: only the members that the host calls.
using System.Threading;

namespace System.Management.Automation.Runspaces;

/// <summary>
/// Makes the runspace that the host runs its script in.
/// </summary>
public static class RunspaceFactory
{
    public static Runspace CreateRunspace() => new Runspace();
}

/// <summary>
/// Holds the apartment state that the script's thread is started with.
/// </summary>
public class Runspace
{
    public ApartmentState ApartmentState { get; set; }

    public void Open() { }

    public void Close() { }

    public Pipeline CreatePipeline() => new Pipeline { runspace = this };
}

/// <summary>
/// Runs the script added to its commands (itself here) on a thread of its runspace's apartment.
/// </summary>
public class Pipeline
{
    internal Runspace runspace;
    string script = "";

    public Pipeline Commands => this;

    public void AddScript(string text) => script += text;

    /// <summary>
    /// Returns when the script ends. A parse error stops all of it before it runs.
    /// </summary>
    public void Invoke()
    {
        var interpreter = new Interpreter();
        var main = interpreter.Parse(script);
        var thread = new Thread(() => interpreter.Run(main));
        thread.SetApartmentState(runspace.ApartmentState);
        thread.Start();
        thread.Join();
    }
}
