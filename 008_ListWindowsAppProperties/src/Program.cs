/*
 * Prints identity details from the manifest inside a Windows app package file named on the command
 * line. Main opens the package as a zip archive and picks a manifest file name by extension. It
 * then hands the first entry with that name to one of two parsers. Each parser reads the entry as
 * text, loads it as XML without resolving external resources, and prints one line from the first
 * Identity element, or nothing if a needed attribute is missing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;


namespace ListWindowsAppProperties
{
    class Program
    {

        /// <summary>
        /// Prints the package's name, version, processor architecture and display name as one
        /// console line, using only the first Identity element found.
        /// </summary>
        static void ProcessAppxManifest(ZipArchiveEntry ZipArchiveEntry_in)
        {
            Stream zipStream = ZipArchiveEntry_in.Open();
            using (var sr = new StreamReader(zipStream))
            {
                string xmlContents = sr.ReadToEnd();

                if (!String.IsNullOrEmpty(xmlContents))
                {
                    XmlDocument xdoc = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external resources that the
                    // manifest references, such as DTDs.
                    xdoc.XmlResolver = null;
                    xdoc.LoadXml(xmlContents);

                    string applicationVersion = null;
                    string applicationName = null;
                    string applicationDisplayName = null;
                    string applicationProcessorArchitecture = null;

                    // GetElementsByTagName matches the qualified name, so an Identity element
                    // written with a prefix would not be found; every path through the loop
                    // breaks, so only index 0 is ever examined.
                    XmlNodeList AppVersionNodeList = xdoc.GetElementsByTagName("Identity");
                    for (Int32 i = 0; i < AppVersionNodeList.Count; i++)
                    {
                        XmlAttributeCollection xmlAttr = AppVersionNodeList[i].Attributes;
                        // xmlVersion holds the Name attribute and xmlName holds Version; the
                        // output below uses them in that crossed form.
                        XmlNode xmlVersion = xmlAttr.GetNamedItem("Name");
                        XmlNode xmlName = xmlAttr.GetNamedItem("Version");
                        XmlNode xmlProcArch = xmlAttr.GetNamedItem("ProcessorArchitecture");
                        // Checks run in the order architecture, version, name, display name, and a
                        // missing value in any of them ends the loop before anything is printed.
                        if (xmlProcArch == null)
                        {
                            break;
                        }
                        applicationProcessorArchitecture = xmlProcArch.InnerText;
                        if (xmlName == null)
                        {
                            break;
                        }
                        applicationVersion = xmlName.InnerText;

                        if (xmlVersion == null)
                        {
                            break;
                        }
                        applicationName = xmlVersion.InnerText;

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                        nsmgr.AddNamespace("a", "http://schemas.microsoft.com/appx/manifest/foundation/windows10");
                        // local-name() ignores namespaces, so this finds the first DisplayName
                        // under Properties under any Package element, whatever manifest namespace
                        // the file uses.
                        XmlNode xmlDisplayName = xdoc.SelectSingleNode("//*[local-name()='Package']/*[local-name()='Properties']/*[local-name()='DisplayName']");
                        if (xmlDisplayName == null)
                        {
                            break;
                        }

                        applicationDisplayName = xmlDisplayName.InnerText;

                        Console.WriteLine(String.Format("package: name='{0}_{1}_{2}__' versionName='{3}' displayName='{4}' ", applicationName, applicationVersion, applicationProcessorArchitecture, applicationVersion, applicationDisplayName));

                        break;
                    }
                }

            }

            zipStream.Close();
        }

        /// <summary>
        /// The bundle counterpart reads only Name and Version from the first Identity element, with
        /// no architecture or display name.
        /// </summary>
        static void ProcessAppxBundleManifest(ZipArchiveEntry ZipArchiveEntry_in)
        {
            Stream zipStream = ZipArchiveEntry_in.Open();

            using (var sr = new StreamReader(zipStream))
            {
                string xmlContents = sr.ReadToEnd();
                if (!String.IsNullOrEmpty(xmlContents))
                {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.XmlResolver = null;
                    xdoc.LoadXml(xmlContents);

                    string applicationVersion = null;
                    string applicationName = null;

                    XmlNodeList AppVersionNodeList = xdoc.GetElementsByTagName("Identity");
                    for (Int32 i = 0; i < AppVersionNodeList.Count; i++)
                    {
                        XmlAttributeCollection xmlAttr = AppVersionNodeList[i].Attributes;
                        XmlNode xmlVersion = xmlAttr.GetNamedItem("Name");
                        XmlNode xmlName = xmlAttr.GetNamedItem("Version");
                        if (xmlName == null)
                        {
                            break;
                        }
                        applicationVersion = xmlName.InnerText;

                        if (xmlVersion == null)
                        {
                            break;
                        }
                        applicationName = xmlVersion.InnerText;

                        Console.WriteLine(String.Format("package: name='{0}' versionName='{1}' ", applicationName, applicationVersion));

                        break;
                    }
                }
            }

            zipStream.Close();
        }


        static void Main(string[] args)
        {
            string appPackageName = null;

            // Only the first argument is used, and any further arguments are ignored.
            if (args.Length > 0)
            {
                appPackageName = args[0];

                if (!File.Exists(appPackageName))
                {
                    Console.WriteLine("Error: File {0} does not exist.", appPackageName);
                    return;
                }
            }
            else
            {
                Console.WriteLine("Error: appx file not passed in.");
                return;
            }



            String appxPackageExtension = Path.GetExtension(appPackageName);

            String appxManifestFile = null;
            // The comparison ignores case, so .APPXBUNDLE also selects the bundle manifest; every
            // other extension, including none, falls back to AppxManifest.xml.
            if (String.Compare(appxPackageExtension, ".appxbundle", true) == 0)
            {
                appxManifestFile = "AppxBundleManifest.xml";
            }
            else
            {
                appxManifestFile = "AppxManifest.xml";
            }

            using (FileStream fileStream = new FileStream(appPackageName, FileMode.Open, FileAccess.Read))
            using (ZipArchive zip = new ZipArchive(fileStream))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // entry.Name is the file name without its folder and is compared
                    // case-sensitively, so a matching file in any folder counts; the break means
                    // only the first match is parsed.
                    if (entry.Name == appxManifestFile)
                    {
                        // The extension test is repeated here so that the parser chosen matches
                        // the manifest name picked above.
                        if (String.Compare(appxPackageExtension, ".appxbundle", true) == 0)
                        {
                            ProcessAppxBundleManifest(ZipArchiveEntry_in:entry);
                        }
                        else
                        {
                            ProcessAppxManifest(ZipArchiveEntry_in:entry);
                        }
                        break;
                    }
                }
            }
        }
    }
}
