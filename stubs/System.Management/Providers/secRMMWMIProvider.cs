// Part of the WMI stand-in (see Management.cs): the product's property provider, root\CIMV2\secRMM secRMMWMIProvider.
// Its settings are the one instance in <namespace>/secRMMProperties.xml, one <P> per property:
//   <Instances><Instance><P N="DebugSecRMM">1</P><P N="SCCMConnection">server
// user
// password</P></Instance></Instances>
// strUserSID is not used: the values are machine-wide.
using System.Linq;

namespace System.Management.Providers
{
    public static class secRMMWMIProvider
    {
        public const string Namespace = @"root\CIMV2\secRMM";

        // GetProperty(booleanResolveVariables, strPropertyName, strUserSID) -> ReturnValue: the stored value, "" when absent;
        // with booleanResolveVariables, %VARIABLES% in it are expanded.
        public static void GetProperty(ProviderCall call)
        {
            string name = (string)call.Arg("strPropertyName");
            var props = WmiRepository.ReadInstances(call.Namespace, "secRMMProperties").FirstOrDefault();
            string value = props != null && name != null && props.TryGetValue(name, out object v) ? Convert.ToString(v) ?? "" : "";
            if (call.Arg("booleanResolveVariables") is bool resolve && resolve) value = Environment.ExpandEnvironmentVariables(value);
            call.Out["ReturnValue"] = value;
        }
    }
}
