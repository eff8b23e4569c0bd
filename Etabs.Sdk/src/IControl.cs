namespace Etabs.Sdk
{
    /// <summary>یک کنترل = یک کارِ کاربر؛ میزبان کلاسی را که این را پیاده کرده می‌سازد و Run را صدا می‌زند.</summary>
    public interface IControl
    {
        ControlResult Run(ControlContext ctx);
    }
}
