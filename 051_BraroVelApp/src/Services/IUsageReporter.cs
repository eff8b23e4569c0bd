/*
 * Contract for recording usage events one at a time and flushing them.
 */
namespace BraroVel.App.Services
{
    public interface IUsageReporter
    {
        void Track(UsageEvent e);
        void Flush();
    }
}
