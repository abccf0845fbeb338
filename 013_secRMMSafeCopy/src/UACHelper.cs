using System.Security.Principal;

namespace SafeCopy
{
    public static class UACHelper
    {
        /// <summary>
        /// True when the program runs with the administrator role.
        /// </summary>
        public static bool IsProcessElevated
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }
    }
}
