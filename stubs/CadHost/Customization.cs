// Stand-in for the CAD host's .NET API: customization files (the namespace a plug-in imports; nothing of it is called).
namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection { }
}
