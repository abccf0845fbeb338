// Stand-in for the product's licence utility (AdminUtils\GetSecRMMLicenseInfo.exe). There is no licence here:
// it always refuses, reporting that no valid licence was found, whatever it is asked.
using System;

static class GetSecRMMLicenseInfo
{
    static int Main(string[] args)
    {
        Console.WriteLine("No valid secRMM license was found on this computer.");
        return 1;
    }
}
