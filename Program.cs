using System.Threading;
using UnityEngine;

/// <summary>
/// The start: plays the engine's part for the scene that holds SocketServer. It creates the scene's
/// objects, wires SocketServer's fields and runs Start; Main types the port from the first argument,
/// presses the start button, then steps the loop at the fixed step until killed.
/// </summary>
public class Program
{
    public readonly SocketServer server = new SocketServer();
    private readonly MonoBehaviour[] scripts;

    public Program()
    {
        server.lblIP = new UILabel();
        server.ipPort = new UIInput();
        server.lblStatus = new UILabel();
        server.colorManager = new ColorSourceManager();
        server.depthManager = new DepthSourceManager();
        server.bodyManager = new BodySourceManager();
        server.infraredManager = new InfraredSourceManager();
        scripts = new MonoBehaviour[] { server.colorManager, server.depthManager, server.bodyManager, server.infraredManager, server };
        foreach (MonoBehaviour script in scripts) script.SendMessage("Start");
    }

    /// <summary>One frame: the fixed step, then Update, then the coroutines.</summary>
    public void Step()
    {
        foreach (MonoBehaviour script in scripts) script.SendMessage("FixedUpdate");
        foreach (MonoBehaviour script in scripts) script.SendMessage("Update");
        foreach (MonoBehaviour script in scripts) script.StepCoroutines();
    }

    static void Main(string[] args)
    {
        Program scene = new Program();
        if (args.Length > 0) scene.server.ipPort.value = args[0];
        scene.server.SendMessage("StartListening");
        while (true)
        {
            scene.Step();
            Thread.Sleep((int)(Time.deltaTime * 1000));
        }
    }
}
