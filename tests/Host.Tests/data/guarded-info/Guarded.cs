/*
 * Deletes the file at the context's model path, then returns Ok.
 */
using System.IO;
using Etabs.Sdk;
public class GuardedControl : IControl
{
    public ControlResult Run(ControlContext ctx) { var info = new FileInfo(ctx.ModelPath); info.Delete(); return ControlResult.Ok("x"); }
}
