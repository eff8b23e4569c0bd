/*
 * Two license tiers; Free, being first, is the enum's default value.
 */
namespace BraroVel.App.Services
{
    public enum LicenseTier { Free, Fast }
}
