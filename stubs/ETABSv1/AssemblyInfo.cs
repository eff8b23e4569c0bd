// Stand-in for the ETABS API: assembly identity (the host reads FileMajorPart of this dll as "the ETABS version").
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("ETABSv1 (stand-in)")]
[assembly: AssemblyProduct("ETABS API stand-in")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("22.0.0.0")]
[assembly: AssemblyInformationalVersion("22.0.0")]
// the SAFE stand-in (stubs/SAFEv1) keeps its model in this ModelStore
[assembly: InternalsVisibleTo("SAFEv1")]
