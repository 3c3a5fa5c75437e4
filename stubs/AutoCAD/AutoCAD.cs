// Stand-in for AutoCAD's .NET API: only what BELTENIA compiles against. The real API comes with
// AutoCAD, which loads the plug-in; stubs/AutoCAD/Host plays that part here.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
}
