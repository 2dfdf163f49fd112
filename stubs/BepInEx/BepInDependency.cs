// Stand-in for BepInEx's BepInDependency attribute (named without "Attribute", as src reads BepInDependency.DependencyFlags): a plug-in this one needs; nothing checks it here.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }
}
