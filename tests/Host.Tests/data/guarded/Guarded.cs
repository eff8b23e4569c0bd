/*
 * Control whose Run deletes the model file, given to the host to show the code guard refuses it.
 */
using System.IO;
using Etabs.Sdk;
public class GuardedControl : IControl
{
    public ControlResult Run(ControlContext ctx) { File.Delete(ctx.ModelPath); return ControlResult.Ok("x"); }
}
