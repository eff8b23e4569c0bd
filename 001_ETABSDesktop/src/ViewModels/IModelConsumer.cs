namespace ETABS.Desktop.ViewModels
{
    /// <summary>A screen's view model that takes up the session's current model when it has none of its own.</summary>
    public interface IModelConsumer
    {
        void AdoptCurrentModel();
    }
}
