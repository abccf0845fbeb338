// Stand-in for a COM client (a script or the product's core calling a COM server): loads an assembly, creates
// the class whose ProgId attribute matches, calls the named method with the string arguments converted to its
// parameter types, and prints the result.
// Usage: ComHost.exe <assembly> <ProgId> <Method> [args...]
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ComHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: ComHost.exe <assembly> <ProgId> <Method> [args...]");
                return 2;
            }
            Assembly assembly = Assembly.LoadFrom(args[0]);
            Type type = assembly.GetTypes().FirstOrDefault(t =>
                string.Equals(t.GetCustomAttribute<ProgIdAttribute>()?.Value, args[1], StringComparison.OrdinalIgnoreCase));
            if (type == null)
            {
                Console.Error.WriteLine("No class with ProgId " + args[1] + " in " + args[0]);
                return 2;
            }
            string[] values = args.Skip(3).ToArray();
            MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == args[2] && m.GetParameters().Length == values.Length);
            if (method == null)
            {
                Console.Error.WriteLine(type.FullName + " has no method " + args[2] + " taking " + values.Length + " arguments");
                return 2;
            }
            object[] parameters = method.GetParameters()
                .Select((p, i) => Convert.ChangeType(values[i], p.ParameterType))
                .ToArray();
            object instance = Activator.CreateInstance(type);
            object result = method.Invoke(instance, parameters);
            if (method.ReturnType != typeof(void)) Console.WriteLine(result);
            return 0;
        }
    }
}
