// Stand-in for AutoCAD: the application object (AcadApplication) that the host creates by its ProgId.
// Mono has no COM activation, so the host takes the .NET type AutoCAD.Application of this assembly instead.
namespace AutoCAD
{
    public class Application
    {
        public Application() { Documents = new Documents(); Visible = true; }

        public bool Visible { get; set; }
        public Documents Documents { get; private set; }

        /// <summary>Nothing to show: the extents are measured when asked for (EXTMIN, EXTMAX).</summary>
        public void ZoomExtents() { }

        /// <summary>Closes every drawing without saving.</summary>
        public void Quit()
        {
            for (int i = Documents.Count - 1; i >= 0; i--) Documents.Item(i).Close(false);
        }
    }
}
