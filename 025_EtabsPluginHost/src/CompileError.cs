namespace Etabs.PluginHost
{
    /// <summary>یک خطای کامپایل یا CodeGuard؛ در result.json به برنامهٔ رومیزی می‌رسد.</summary>
    public class CompileError
    {
        public string File { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
