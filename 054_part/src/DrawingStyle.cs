using System;

/// <summary>
/// The text styles the drawing uses: a body style on romans.shx for tags, cut
/// lengths and labels, and a title style on romanc.shx.  Also sets layer
/// linetypes.  Any failure is logged and the drawing goes on in the styles it
/// already has.
/// </summary>
public static class DrawingStyle
{
    public const string BodyStyle = "VALRAREL_FONT";
    public const string TitleStyle = "VALRAREL_TITEL";

    /// <summary>Defines the styles and makes the body style the active one.</summary>
    public static bool Apply(Etabs.Sdk.ControlContext ctx)
    {
        var cad = ctx.Cad;
        try
        {
            object styles = cad.Get(cad.Document, "TextStyles");
            if (styles == null) { ctx.Log("سبک متن: TextStyles در دسترس نبود — سبکِ قالب می‌ماند."); return false; }

            // The title style on romanc.shx, the body style on romans.shx.
            Make(cad, styles, TitleStyle, "romanc.shx");
            object body = Make(cad, styles, BodyStyle, "romans.shx");
            if (body == null) return false;

            // The body style becomes the active one, so new text is drawn in it.
            cad.Set(cad.Document, "ActiveTextStyle", body);
            ctx.Log("سبک متن روی " + BodyStyle + " (romans.shx) گذاشته شد.");
            return true;
        }
        catch (Exception ex)
        {
            ctx.Log("سبک متن ننشست و نقشه با سبکِ قالب کشیده می‌شود: " + ex.Message);
            return false;
        }
    }

    /// <summary>Finds the style, or adds it, and sets its font file.</summary>
    private static object Make(Etabs.Sdk.ICad cad, object styles, string name, string font)
    {
        object style = null;
        // Item throwing or giving null both mean the style is absent, and it is then added.
        try { style = cad.Call(styles, "Item", new object[] { name }); } catch { style = null; }
        if (style == null)
            try { style = cad.Call(styles, "Add", new object[] { name }); } catch { return null; }
        // A style whose font file cannot be set is still returned and used.
        try { cad.Set(style, "fontFile", font); } catch { /* the style keeps its font */ }
        return style;
    }

    /// <summary>Makes a style the active one for the entities about to be drawn.</summary>
    public static void Use(Etabs.Sdk.ControlContext ctx, bool title)
    {
        var cad = ctx.Cad;
        try
        {
            object styles = cad.Get(cad.Document, "TextStyles");
            if (styles == null) return;
            // Styles are not created here, so Apply must have run first. Otherwise the catch below
            // leaves the current style.
            object style = cad.Call(styles, "Item", new object[] { title ? TitleStyle : BodyStyle });
            if (style == null) return;
            cad.Set(cad.Document, "ActiveTextStyle", style);
        }
        catch { /* drawn in whatever style is found */ }
    }

    /// <summary>
    /// Puts a layer's lines in a linetype, loading it from acadiso.lin or
    /// acad.lin if the drawing lacks it, and leaves the layer as it is if it
    /// cannot.
    /// </summary>
    public static void Linetype(Etabs.Sdk.ControlContext ctx, string layer, string linetype)
    {
        var cad = ctx.Cad;
        try
        {
            object lines = cad.Get(cad.Document, "Linetypes");
            if (lines == null) return;
            bool ready = false;
            // Item throwing means the linetype is not loaded yet.
            try { cad.Call(lines, "Item", new object[] { linetype }); ready = true; } catch { ready = false; }
            if (!ready)
                foreach (string file in new[] { "acadiso.lin", "acad.lin" })
                    try { cad.Call(lines, "Load", new object[] { linetype, file }); ready = true; break; }
                    catch { /* try the next file */ }
            if (!ready) return;
            object layers = cad.Get(cad.Document, "Layers");
            if (layers == null) return;
            // The layer is not created; an absent layer leaves nothing changed.
            object lay = cad.Call(layers, "Item", new object[] { layer });
            if (lay == null) return;
            cad.Set(lay, "Linetype", linetype);
        }
        catch (Exception ex) { ctx.Log("نوع خطِ لایهٔ " + layer + " ننشست: " + ex.Message); }
    }
}
