/*
 * Loads an assembly from the application's base folder, creates an instance of one of its types,
 * and then lets callers invoke methods and set properties on that instance by name through
 * reflection. Deriving from MarshalByRefObject lets a caller in another application domain hold a
 * proxy to it, so the calls run in the domain that made the instance. InstantiateObject must run
 * first, because the other methods use the type and instance it stores.
 */
using System;
using System.Linq;

namespace Nortavex.Startup
{
    class ProxyObject : MarshalByRefObject
    {
        Type type;
        object obj;

        public void InstantiateObject(string assemblyFileName, string typeName, params object[] args)
        {
            var assembly = System.Reflection.Assembly.LoadFrom(
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyFileName));
            LoadReferencedAssembly(assembly);
            type = assembly.GetType(typeName);
            obj = Activator.CreateInstance(type, args);            
        }

        public object InvokeMethod(string methodName, params object[] args)
        {
            // the binder takes a null argument list and null arguments, which have no type to look the method up by
            return type.InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, obj, args);
        }

        public void SetPropertyValue(string propertyName, object value)
        {
            var property = type.GetProperty(propertyName);
            property.SetValue(obj, value, null);
        }

        /// <summary>
        /// Walks the reference graph depth-first. Each referenced assembly that the domain does not
        /// already hold by full name is loaded, and then its own references are walked. Anything
        /// already loaded stops the recursion, so reference cycles end.
        /// </summary>
        void LoadReferencedAssembly(System.Reflection.Assembly assembly)
        {
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.FullName == name.FullName))
                {
                    var referenced = System.Reflection.Assembly.Load(name);
                    LoadReferencedAssembly(referenced);
                }
            }
        }
    }
}
