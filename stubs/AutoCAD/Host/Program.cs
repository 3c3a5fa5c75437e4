// Stand-in for AutoCAD loading the plug-in: it creates each class of BELTENIA that implements
// IExtensionApplication, calls Initialize, says whether the plug-in loaded, then calls Terminate.
using System;
using Autodesk.AutoCAD.Runtime;

static class Program
{
    static void Main()
    {
        foreach (Type type in typeof(IExtensionApplication).Assembly.GetTypes())
        {
            if (type.IsInterface || !typeof(IExtensionApplication).IsAssignableFrom(type))
                continue;

            IExtensionApplication application = (IExtensionApplication)Activator.CreateInstance(type);
            try
            {
                application.Initialize();
                Console.WriteLine(type.FullName + ": loaded");
            }
            catch (Exception e)
            {
                Console.WriteLine(type.FullName + ": not loaded: " + e.GetType().FullName + ": " + e.Message);
            }
            application.Terminate();
        }
    }
}
