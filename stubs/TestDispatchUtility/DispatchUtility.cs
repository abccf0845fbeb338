// Replacement for the TestDispatchUtility helper the SCCM code calls (not served anywhere): a late-bound call of a
// method or property by name, through IDispatch for a COM object and reflection for any other object. Also holds
// the namespace ScriptingDictionaryHelperNS, which the code names but of which it uses nothing.
using System.Reflection;

namespace TestDispatchUtility
{
    public static class DispatchUtility
    {
        public static object Invoke(object obj, string memberName, object[] args) =>
            obj.GetType().InvokeMember(memberName, BindingFlags.InvokeMethod | BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance, null, obj, args);
    }
}

namespace ScriptingDictionaryHelperNS { }
