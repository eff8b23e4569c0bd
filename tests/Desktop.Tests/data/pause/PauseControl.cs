using System.IO;
using System.Threading;
using Etabs.Sdk;

/// <summary>Asks one question through a ⏸PAUSE line and waits for the answer in its reply file.</summary>
public class PauseControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        string reply = Path.Combine(ctx.OutputFolder, "reply.txt");
        ctx.Log("⏸PAUSE {\"Kind\":\"rho\",\"RhoX\":1.2,\"Reply\":\"" + reply.Replace("\\", "\\\\") + "\"}");
        for (int i = 0; i < 600 && !File.Exists(reply); i++) Thread.Sleep(100);
        var result = ControlResult.Ok("answered");
        result.Set("Answer", File.Exists(reply) ? File.ReadAllText(reply) : "");
        return result;
    }
}
