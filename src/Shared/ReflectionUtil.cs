/*
 * Loads every embedded resource whose name contains ".References." into the current domain as an
 * assembly. It then answers later assembly resolution requests from the assemblies already loaded.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Shared
{
    static class ReflectionUtil
    {
        public static void PreloadEmbededReferencedAssemblies()
        {
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var name in assembly.GetManifestResourceNames().Where(name => name.Contains(".References.")))
            {
                using (var assemblyStream = assembly.GetManifestResourceStream(name))
                {
                    var bytes = new byte[assemblyStream.Length];
                    assemblyStream.Read(bytes, 0, bytes.Length);
                    Assembly.Load(bytes);
                    DiagnosticsUtil.TraceEventHandler(TraceEventType.Information, $"Assembly loaded: {name}");
                }
            }
            // Hooked after the loop, so later requests can be answered by the assemblies just
            // loaded from bytes.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            DiagnosticsUtil.TraceEventHandler(TraceEventType.Information, $"OnAssemblyResolve: {args.Name}");
            // Matches only the exact full name, version and key included; any other request gets
            // null, leaving it unresolved by this handler.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.FullName == args.Name);
        }
    }
}
