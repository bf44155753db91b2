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
/// Runs the script added to it on a thread of its runspace's apartment state.
/// </summary>
public class Pipeline
{
    internal Runspace runspace;

    public CommandCollection Commands { get; } = new CommandCollection();

    /// <summary>
    /// Returns when the script ends; a parse error reaches the caller as the engine's would.
    /// </summary>
    public void Invoke()
    {
        Exception error = null;
        var thread = new Thread(() =>
        {
            try
            {
                new Interpreter().Execute(Commands.Script);
            }
            catch (Exception e)
            {
                error = e;
            }
        });
        thread.SetApartmentState(runspace.ApartmentState);
        thread.Start();
        thread.Join();
        if (error != null)
            throw error;
    }
}

/// <summary>
/// The script text that a pipeline runs.
/// </summary>
public class CommandCollection
{
    internal string Script = "";

    public void AddScript(string script) => Script += script;
}
