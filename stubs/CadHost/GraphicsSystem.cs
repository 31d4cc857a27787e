// Stand-in for the CAD host's .NET API: the graphics system (the namespace a plug-in imports; nothing of it is called).
namespace Autodesk.AutoCAD.GraphicsSystem
{
    public class Manager { }
}
