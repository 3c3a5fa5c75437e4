using Autodesk.AutoCAD.Runtime;
using Licensing;

namespace BELTENIA
{
    /// <summary>
    /// The plug-in's start: AutoCAD creates it when it loads BELTENIA and calls Initialize, which
    /// runs the licence check once.
    /// </summary>
    public class PluginApplication : IExtensionApplication
    {
        public void Initialize()
        {
            HardwareLicenseProvider.EnsureInitialized();
        }

        public void Terminate()
        {
        }
    }
}
