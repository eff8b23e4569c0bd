namespace ETABS.Desktop.Nezam
{
    /// <summary>The model a review chain keeps between screens.</summary>
    public static class NezamContext
    {
        public static string SavedModelPath { get; set; }

        public static void Clear() { SavedModelPath = null; }
    }
}
