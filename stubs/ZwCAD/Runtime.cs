// Stand-in for the CAD host's plug-in runtime: the attributes and the interface it loads a plug-in by.
using System;

namespace ZwSoft.ZwCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
    }
}

namespace ZwSoft.ZwCAD.Windows
{
    internal static class NamespaceMarker
    {
    }
}
