/*
 * Control whose Run refers to an undefined name, so compiling it fails.
 */
using Etabs.Sdk;
public class BrokenControl : IControl
{
    public ControlResult Run(ControlContext ctx) { return ControlResult.Ok(undefinedName); }
}
