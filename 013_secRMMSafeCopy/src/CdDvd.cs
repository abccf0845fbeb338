/*
 * Manages CD, DVD and Blu-ray drives for the SafeCopy tree view by running helper PowerShell
 * scripts and executables, then reading the XML output and error files they leave in the user
 * utilities OutputErrorDebugFiles folder. Drive properties come from GetCdInfo.ps1 and are stored
 * as key/value unique properties on each node's structTreeNodeTag, where the Is* helpers later
 * read them. Unlocking an encrypted disc runs UnlockEncryptedCd.exe, records the resulting mount
 * or access point in a static dictionary, and attaches a node for it under the disc's
 * EncryptedData.VHD node. Unmounting runs UnmountCd.exe and drops that dictionary entry. Static
 * error-message fields carry each operation's last error back to callers.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;
using System.Windows.Forms;
using System.Xml;

namespace secRMMSafeCopy
{
    /// <summary>
    /// Instances hold only a device ID and are used to query drive properties. Almost everything
    /// else is static and shares the mapping dictionary and the error-message fields, so the result
    /// of one call, such as an unlock, changes what later lookups return.
    /// </summary>
    public class CdDvd
    {
        /// <summary>
        /// Status text shown in the GUI while an encrypted disc is being created.
        /// </summary>
        public class TextForGUI
        {
            public const string m_stringCreatingEncryptedCd = "Creating encrypted Cd...";
        }

        /// <summary>
        /// Icon file names for an encrypted disc and for its unlocked VHD.
        /// </summary>
        public const string m_stringCdDvdEncryptedIconName = "CdDvdEncrypted.ico";
        public const string m_stringCdDvdEncryptedVhdIconName = "BitLocker.ico"; 

        /// <summary>
        /// Name of the encrypted container file on the disc. Tree nodes whose text is exactly this
        /// name are treated as the encrypted data node, and GetDiskPathFromEncryptedCdPath cuts
        /// paths at it. GetEncryptedDataFileCompletePath builds the same name from two separate
        /// literals, so a change here must be made there as well.
        /// </summary>
        public const string m_stringCdDvdEncryptedFileName = "EncryptedData.VHD";
        /// <summary>
        /// Folder of unlock and unmount helpers placed on the disc. It is also the first name in
        /// the support-file list, so its tree node is hidden together with the script files.
        /// </summary>
        public const string m_stringCdDvdEncryptedDataUtilitiesDirectoryName = "EncryptedDataUtilities";

        // N.B. The following items are also defined in CD_DVD_BLURAY.ps1.

        public readonly static Guid FOLDERID_CDBurning = new Guid(0x9E52AB10, 0xF80D, 0x49DF, 0xAC, 0xB8, 0x43, 0x30, 0xF5, 0x68, 0x78, 0x55);

        /// <summary>
        /// Standard user-data size of a CD data sector, in bytes.
        /// </summary>
        public const long m_longCdDiscSectorSize = 2048;

        /// <summary>
        /// N.B. If this file list changes, be sure to verify that SafeCopy.ps1
        /// isCdDvdBlurayDirectory() still does the right thing.
        /// </summary>
        public static List<string> m_ListEncryptedDataFileSupportFiles = new List<string>()
        {
            "EncryptedDataUtilities",
            "_CommonCd.ps1",
            "FinalizeDisc.cmd",
            "FinalizeDisc_.exe",
            "GetCdInfo.ps1",
            "UnlockEncryptedCd.exe",
            "UnlockEncryptedCd.ps1",
            "UnmountCd.ps1",
        };

        /// <summary>
        /// Unlocked data is stored in an encrypted VHD file mounted as driveletter/mount path.
        /// </summary>
        public class EncryptedDataVhdToCdMapping
        {
            /// <summary>
            /// Full path of the encrypted VHD file, as reported under the VhdCompleteFilePath key
            /// of a script's output file.
            /// </summary>
            public string m_stringVhdPath;
            /// <summary>
            /// Drive of the CD the VHD came from. Reverse lookups compare this with plain string
            /// equality, so "E:" and "E:\" count as different drives.
            /// </summary>
            public string m_stringCdDrive;

            /// <summary>
            /// The VHD path comes first and the CD drive second.
            /// AddToDictionaryEncryptedDataVhdToCdMapping passes its arguments in that order.
            /// </summary>
            public EncryptedDataVhdToCdMapping(string stringVhdPath_in, string stringCdDrive_in) 
            { 
                m_stringVhdPath = stringVhdPath_in;
                m_stringCdDrive = stringCdDrive_in;
            }
        };
        /// <summary>
        /// Process-wide map from a mount or access point (a drive such as "Z:" or a folder path) to
        /// the VHD and CD it belongs to. Entries are added after an unlock and when recovering from
        /// an .out file. They are removed after an unmount, or when a drive-style key no longer
        /// exists on disk. Keys use ordinal equality, so "Z:" and "Z:\" are separate keys.
        /// </summary>
        public static Dictionary<string, EncryptedDataVhdToCdMapping> m_DictionaryEncryptedDataVhdToCdMapping = new Dictionary<string, EncryptedDataVhdToCdMapping>();
        /// <summary>
        /// Executable looked up first in the root of the disc and then in the local CdDvdBluray
        /// utilities folder.
        /// </summary>
        public const string m_stringUnlockEncryptedCdProgramName = "UnlockEncryptedCd.exe";
        /// <summary>
        /// Returned by CallUnlockEncryptedCdProgram when the program exits with code -9.
        /// UnlockEncryptedCd compares the returned message with this constant to skip the error box
        /// for a user cancel, so the text must be returned unchanged.
        /// </summary>
        public const string m_stringUserClickedCancelButtonInProgramUnlockEncryptedCdExe = "ERROR: User clicked Cancel button in program UnlockEncryptedCd.exe.";
        /// <summary>
        /// Status text shown while an unlock is in progress.
        /// </summary>
        public const string m_stringUnlockingEncryptedCdStatus = "Unlocking encrypted Cd...";

        /// <summary>
        /// The only per-instance state. It is passed as the argument to the GetCdInfo script.
        /// </summary>
        private string m_stringDeviceId;
        
        /// <summary>
        /// Executable looked up on the disc first and then locally, in the same way as the unlock
        /// program.
        /// </summary>
        public const string m_stringUnmountCdProgramName = "UnmountCd.exe";
        /// <summary>
        /// Cancel message returned for exit code -9 of UnmountCd.exe. UnmountCd compares against it
        /// so that a cancel shows no error box.
        /// </summary>
        public const string m_stringUserClickedCancelButtonInProgramUnmountCdExe = "ERROR: User clicked Cancel button in program UnmountCd.exe.";
        /// <summary>
        /// Status text shown while a disc is being unmounted.
        /// </summary>
        public const string m_stringUnmountingEncryptedCdStatus = "Unmounting Cd...";
        
        /// <summary>
        /// Used in two places: as the Key attribute under which scripts report the mount or access
        /// point, and as the unique-property name on the tree node tag. GetCdDvdProperties keeps
        /// this property when it refreshes all other properties.
        /// </summary>
        public const string m_stringMountOrAccessPointLabel = "MountOrAccessPoint";

        /// <summary>
        /// Appended to a script name to form its output file name, e.g. "UnmountCd.ps1" + ".out"
        /// gives "UnmountCd.ps1.out" inside the OutputErrorDebugFiles folder.
        /// </summary>
        public const string m_stringOutFileExtension = ".out";
        /// <summary>
        /// Appended to a script name to form its error file name, e.g. "GetCdInfo.ps1.err". Any
        /// non-blank text in that file is treated as the error message.
        /// </summary>
        public const string m_stringErrorFileExtension = ".err";

        /// <summary>
        /// The constants down to the write-protected key are the Key attribute values written by
        /// GetCdInfo.ps1 and copied into the tag's unique properties. The drive-letter,
        /// media-loaded, free-space, file-system and write-protected keys are read back by helpers
        /// in this class, so their text must match what the script writes.
        /// </summary>
        public const string m_stringCopyOperationCountKey = "CopyOperationCount";
        public const string m_stringActiveRecorderIdKey = "ActiveRecorderId";
        public const string m_stringDeviceCanLoadMediaKey = "DeviceCanLoadMedia";
        public const string m_stringDirectoryCountKey = "DirectoryCount";
        public const string m_stringDriveLetterKey = "DriveLetter";
        public const string m_stringEncryptedDataFileExists = "EncryptedDataFileExists";
        public const string m_stringFileCountKey = "FileCount";
        public const string m_stringFreeMediaBlocksKey = "FreeMediaBlocks";
        public const string m_stringImportedVolumeNameKey = "ImportedVolumeName";
        public const string m_stringIsCurrentMediaSupportedKey = "IsCurrentMediaSupported";
        public const string m_stringIsRecorderSupportedKey = "IsRecorderSupported";
        public const string m_stringLegacyDeviceNumberKey = "LegacyDeviceNumber";
        public const string m_stringMediaBlockSizeKey = "MediaBlockSize";
        public const string m_stringMediaLoadedKey = "MediaLoaded";
        public const string m_stringProductIdKey = "ProductId";
        public const string m_stringProductRevisionKey = "ProductRevision";
        public const string m_stringSpaceFreeKey = "SpaceFree";
        public const string m_stringSpaceTotalKey = "SpaceTotal";
        public const string m_stringSpaceUsedKey = "SpaceUsed";
        public const string m_stringUsedBlocksKey = "UsedBlocks";
        public const string m_stringVendorIdKey = "VendorId";
        public const string m_stringVolumeNameKey = "VolumeName";
        public const string m_stringWorkingDirectoryKey = "WorkingDirectory";
        /// <summary>
        /// These last two are also property keys, even though their names lack the Key suffix.
        /// </summary>
        public const string m_stringFinalized = "Finalized";
        public const string m_stringWriteProtected = "WriteProtected";
        
        /// <summary>
        /// Last error from each long-running operation, or null. CreateCd, UnmountCd and
        /// GetCdDvdPropertiesCallPowerShell reset their field when they start. The unlock field is
        /// set only once UnlockEncryptedCd reaches its program call; otherwise it keeps its
        /// previous value.
        /// </summary>
        public static string m_stringErrorMessageFromCreateCd = null;
        public static string m_stringErrorMessageFromUnlockEncryptedCd = null;
        public static string m_stringErrorMessageFromUnmountCd = null;
        public static string m_stringErrorMessageFromGetCdInfo = null;
        
        /// <summary>
        /// This may or may not have a disc.
        /// </summary>
        public struct CurrentPhysicalMediaType
        {
            /// <summary>
            /// Key and display texts for the physical media type. The Empty text covers both an
            /// empty drive and an unrecognised disc.
            /// </summary>
            public const string m_stringCurrentPhysicalMediaTypeKey = "CurrentPhysicalMediaType";
            public const string m_stringEmpty = "Empty device or an unknown disc type.";
            public const string m_stringCDROM = "CD-ROM";
            public const string m_stringCDR = "CD-R";
            public const string m_stringCDRW = "CD-RW";
            public const string m_stringReadOnly = "Read-only DVD drive and/or disc";
            public const string m_stringDVDRAM = "DVD-RAM";
            public const string m_stringDVDR = "DVD+R";
            public const string m_stringDVDRW = "DVD+RW";
            public const string m_stringDVDRDual = "DVD+R Dual Layer media";
            public const string m_stringDVDRMinus = "DVD-R";
            public const string m_stringDVDRWMinus = "DVD-RW";
            public const string m_stringDVDRMinusDual = "DVD-R Dual Layer media";
            public const string m_stringRandomlyWritable = "Randomly-writable, hardware-defect managed media type";
            public const string m_stringUnknown = "UNKNOWN";
        }

        /// <summary>
        /// Pairs of raw IMAPI2 data media state names, as written by the script, with shorter
        /// display texts. A raw value may list several states, because every name is matched as a
        /// substring.
        /// </summary>
        public struct CurrentMediaStatus
        {
            public const string m_stringCurrentMediaStatusKey = "CurrentMediaStatus";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNKNOWN = "IMAPI_FORMAT2_DATA_MEDIA_STATE_UNKNOWN";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNKNOWNForDisplay = "Unknown";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_INFORMATIONAL_MASK = "IMAPI_FORMAT2_DATA_MEDIA_STATE_INFORMATIONAL_MASK";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_INFORMATIONAL_MASKForDisplay = "INFORMATIONAL_MASK";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MASK = "IMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MASK";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MASKForDisplay = "UNSUPPORTED_MASK";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_OVERWRITE_ONLY = "IMAPI_FORMAT2_DATA_MEDIA_STATE_OVERWRITE_ONLY";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_OVERWRITE_ONLYForDisplay = "overwrite only";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_RANDOMLY_WRITABLE = "IMAPI_FORMAT2_DATA_MEDIA_STATE_RANDOMLY_WRITABLE";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_RANDOMLY_WRITABLEForDisplay = "randomly writable";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK = "IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_BLANKForDisplay = "Blank";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE = "IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLEForDisplay = "Appendable";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINAL_SESSION = "IMAPI_FORMAT2_DATA_MEDIA_STATE_FINAL_SESSION";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINAL_SESSIONForDisplay = "Final session";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_DAMAGED = "IMAPI_FORMAT2_DATA_MEDIA_STATE_DAMAGED";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_DAMAGEDForDisplay = "Damaged";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_ERASE_REQUIRED = "IMAPI_FORMAT2_DATA_MEDIA_STATE_ERASE_REQUIRED";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_ERASE_REQUIREDForDisplay = "Erase required";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_NON_EMPTY_SESSION = "IMAPI_FORMAT2_DATA_MEDIA_STATE_NON_EMPTY_SESSION";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_NON_EMPTY_SESSIONForDisplay = "Non-empty session";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_WRITE_PROTECTED = "IMAPI_FORMAT2_DATA_MEDIA_STATE_WRITE_PROTECTED";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_WRITE_PROTECTEDForDisplay = "Write protected";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED = "IMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZEDForDisplay = "Finalized";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MEDIA = "IMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MEDIA";
            public const string m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MEDIAForDisplay = "Unsupported media";

            /// <summary>
            /// Builds a comma-separated display text from every known state name found in the
            /// input. For example, "IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE
            /// IMAPI_FORMAT2_DATA_MEDIA_STATE_WRITE_PROTECTED" becomes "Appendable, Write
            /// protected". Output follows the order of the checks below, not the order of the
            /// input.
            /// </summary>
            public static string GetCurrentMediaStatusForDisplay(string stringCurrentMediaStatusValue_in)
            {
                // Stays empty, and is returned as "", for null or empty input or when no state
                // name is recognised.
                string stringCurrentMediaStatus = "";

                if (!string.IsNullOrEmpty(stringCurrentMediaStatusValue_in))
                {
                    // If cd/dvd/BluRay disk or drive is null then these items don't exist in the .map file

                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNKNOWN) != -1)
                    {
                        // The separator goes in only before the second and later items, so the
                        // result never starts with ", ".
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNKNOWNForDisplay;
                    }
                    // The informational and unsupported masks are reported as states of their own
                    // whenever the script includes their names.
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_INFORMATIONAL_MASK) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_INFORMATIONAL_MASKForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MASK) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MASKForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_OVERWRITE_ONLY) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_OVERWRITE_ONLYForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_RANDOMLY_WRITABLE) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_RANDOMLY_WRITABLEForDisplay;
                    }
                    // The display text "Blank" added here is what CdDvdProperties.IsBlank searches
                    // for.
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_BLANKForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLEForDisplay;
                    }
                    // The final-session and finalized names do not contain each other as
                    // substrings, so a value with both yields both display texts.
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINAL_SESSION) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINAL_SESSIONForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_DAMAGED) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_DAMAGEDForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_ERASE_REQUIRED) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_ERASE_REQUIREDForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_NON_EMPTY_SESSION) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_NON_EMPTY_SESSIONForDisplay;
                    }
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_WRITE_PROTECTED) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_WRITE_PROTECTEDForDisplay;
                    }
                    // Checked separately from FINAL_SESSION: "…_FINALIZED" is not a substring of
                    // "…_FINAL_SESSION", so each is matched only by its own name.
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZEDForDisplay;
                    }
                    // UNSUPPORTED_MEDIA and UNSUPPORTED_MASK differ after the common prefix, so
                    // neither check triggers the other.
                    if (stringCurrentMediaStatusValue_in.IndexOf(m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MEDIA) != -1)
                    {
                        if (stringCurrentMediaStatus.Length > 0)
                        {
                            stringCurrentMediaStatus += ", ";
                        }
                        stringCurrentMediaStatus += m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MEDIAForDisplay;
                    }
                }

                // Null or empty input, and input with no known name, both return "".
                return stringCurrentMediaStatus;
            }
        }

        /// <summary>
        /// Raw file-system names reported by the script, each paired with display text, plus the
        /// key under which the value is stored.
        /// </summary>
        public struct FileSystems
        {
            public const string m_stringFileSystemKey = "FileSystem";
            public const string m_stringMediaHeuristicallyBlank = "MediaHeuristicallyBlank";
            public const string m_stringMediaHeuristicallyBlankForDisplay = "Blank";
            public const string m_stringFsiFileSystemNone = "FsiFileSystemNone";
            public const string m_stringFsiFileSystemNoneForDisplay = "None";
            public const string m_stringFsiFileSystemISO9660 = "FsiFileSystemISO9660";
            public const string m_stringFsiFileSystemISO9660ForDisplay = "ISO9660";
            public const string m_stringFsiFileSystemJoliet = "FsiFileSystemJoliet";
            public const string m_stringFsiFileSystemJolietForDisplay = "Joliet";
            public const string m_stringFsiFileSystemUDF = "FsiFileSystemUDF";
            public const string m_stringFsiFileSystemUDFForDisplay = "UDF";
            public const string m_stringFsiFileSystemUnknown = "FsiFileSystemUnknown";
            /// <summary>
            /// A second raw spelling of an unknown file system, also matched by
            /// GetFileSystemsForDisplay.
            /// </summary>
            public const string m_stringFsiFileSystemUnknown2 = "UNKNOWN";
            public const string m_stringFsiFileSystemUnknownForDisplay = "Unknown";

            /// <summary>
            /// Translates every recognised raw name into display text, joined by ", ". For example,
            /// "FsiFileSystemISO9660 FsiFileSystemJoliet" becomes "ISO9660, Joliet", and
            /// "MediaHeuristicallyBlank" becomes "Blank".
            /// </summary>
            public static string GetFileSystemsForDisplay(string stringFileSystemsValue_in)
            {
                string stringFileSystemForDisplay = "";

                // Null or empty input returns "", which covers a drive with no disc.
                if (!string.IsNullOrEmpty(stringFileSystemsValue_in))
                {
                    // If cd/dvd/BluRay disk or drive is null then these items don't exist in the .map file

                    if (stringFileSystemsValue_in.IndexOf(m_stringMediaHeuristicallyBlank) != -1)
                    {
                        if (stringFileSystemForDisplay.Length > 0)
                        {
                            stringFileSystemForDisplay += ", ";
                        }
                        stringFileSystemForDisplay += m_stringMediaHeuristicallyBlankForDisplay;
                    }
                    if (stringFileSystemsValue_in.IndexOf(m_stringFsiFileSystemNone) != -1)
                    {
                        if (stringFileSystemForDisplay.Length > 0)
                        {
                            stringFileSystemForDisplay += ", ";
                        }
                        stringFileSystemForDisplay += m_stringFsiFileSystemNoneForDisplay;
                    }
                    if (stringFileSystemsValue_in.IndexOf(m_stringFsiFileSystemISO9660) != -1)
                    {
                        if (stringFileSystemForDisplay.Length > 0)
                        {
                            stringFileSystemForDisplay += ", ";
                        }
                        stringFileSystemForDisplay += m_stringFsiFileSystemISO9660ForDisplay;
                    }
                    if (stringFileSystemsValue_in.IndexOf(m_stringFsiFileSystemJoliet) != -1)
                    {
                        if (stringFileSystemForDisplay.Length > 0)
                        {
                            stringFileSystemForDisplay += ", ";
                        }
                        stringFileSystemForDisplay += m_stringFsiFileSystemJolietForDisplay;
                    }
                    if (stringFileSystemsValue_in.IndexOf(m_stringFsiFileSystemUDF) != -1)
                    {
                        if (stringFileSystemForDisplay.Length > 0)
                        {
                            stringFileSystemForDisplay += ", ";
                        }
                        stringFileSystemForDisplay += m_stringFsiFileSystemUDFForDisplay;
                    }
                    // Either raw spelling produces a single "Unknown". The default IndexOf is
                    // case-sensitive, so "FsiFileSystemUnknown" is matched only by the first test,
                    // and only the upper-case text "UNKNOWN" matches the second.
                    if ((stringFileSystemsValue_in.IndexOf(m_stringFsiFileSystemUnknown) != -1) || (stringFileSystemsValue_in.IndexOf(m_stringFsiFileSystemUnknown2) != -1))
                    {
                        if (stringFileSystemForDisplay.Length > 0)
                        {
                            stringFileSystemForDisplay += ", ";
                        }
                        stringFileSystemForDisplay += m_stringFsiFileSystemUnknownForDisplay;
                    }
                }

                return stringFileSystemForDisplay;
            }

            /// <summary>
            /// True when the value names ISO9660, Joliet or UDF. The flag selects whether the value
            /// holds display text or raw script names. For example, raw "FsiFileSystemISO9660
            /// FsiFileSystemUDF" gives true, while "FsiFileSystemNone" or "MediaHeuristicallyBlank"
            /// gives false. Null or empty input gives false.
            /// </summary>
            public static bool HasFileSystem(string stringFileSystemValue_in, bool boolUseDisplayValues_in)
            {
                bool boolHasFileSystem = false;

                if (!string.IsNullOrEmpty(stringFileSystemValue_in))
                {
                    if (boolUseDisplayValues_in)
                    {
                        // stringFileSystemValue_in is the actual value to be displayed.

                        int iSO9660 = stringFileSystemValue_in.IndexOf(m_stringFsiFileSystemISO9660ForDisplay, StringComparison.OrdinalIgnoreCase);
                        // Display mode matches case-insensitively, so any text containing "udf",
                        // "iso9660" or "joliet" counts as formatted.
                        int joliet = stringFileSystemValue_in.IndexOf(m_stringFsiFileSystemJolietForDisplay, StringComparison.OrdinalIgnoreCase);
                        int udF = stringFileSystemValue_in.IndexOf(m_stringFsiFileSystemUDFForDisplay, StringComparison.OrdinalIgnoreCase);

                        boolHasFileSystem = ((iSO9660 != -1) || (joliet != -1) || (udF != -1));
                    }
                    else
                    {
                        // Raw mode searches for the Fsi names, also case-insensitively. None,
                        // Unknown and heuristically blank values never match.
                        int iSO9660 = stringFileSystemValue_in.IndexOf(m_stringFsiFileSystemISO9660, StringComparison.OrdinalIgnoreCase);
                        int joliet = stringFileSystemValue_in.IndexOf(m_stringFsiFileSystemJoliet, StringComparison.OrdinalIgnoreCase);
                        int udF = stringFileSystemValue_in.IndexOf(m_stringFsiFileSystemUDF, StringComparison.OrdinalIgnoreCase);

                        boolHasFileSystem = ((iSO9660 != -1) || (joliet != -1) || (udF != -1));
                    }
                }

                return boolHasFileSystem;
            }
        }

        /// <summary>
        /// Plain holder for one drive's property strings. Every field starts as null and is filled
        /// by its users.
        /// </summary>
        public class CdDvdProperties
        {
            public string m_stringCurrentPhysicalMediaType = null;
            public string m_stringDriveLetter = null;
            public string m_stringFileSystem = null;
            public string m_stringCurrentMediaStatus = null;
            public string m_stringDirectoryCount = null;
            public string m_stringFileCount = null;
            public string m_stringFinalized = null;
            public string m_stringVendorId = null;
            public string m_stringProductId = null;
            public string m_stringSpaceFree = null;
            public string m_stringSpaceTotal = null;
            public string m_stringSpaceUsed = null;
            public string m_stringFreeMediaBlocks = null;
            public string m_stringTreeNodeTargetText = null;

            /// <summary>
            /// True only when the media status text contains "Blank".
            /// </summary>
            public bool IsBlank()
            {
                bool boolIsBlank = false;

                if (!string.IsNullOrEmpty(m_stringCurrentMediaStatus))
                {
                    // This check is case-sensitive and looks for the display text. A raw status
                    // such as "IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK", in upper case, would not
                    // match, so the field is expected to hold the output of
                    // GetCurrentMediaStatusForDisplay.
                    if (m_stringCurrentMediaStatus.IndexOf(CurrentMediaStatus.m_stringIMAPI_FORMAT2_DATA_MEDIA_STATE_BLANKForDisplay) != -1)
                    {
                        boolIsBlank = true;
                    }
                }

                return boolIsBlank;
            }
        };

        /// <summary>
        /// Binding to the shell's known-folder lookup. The GUID is marshalled as a pointer to a
        /// GUID structure, and the path comes back through ppszPath as an unmanaged UTF-16 string.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern HRESULT SHGetKnownFolderPath([In][MarshalAs(UnmanagedType.LPStruct)] Guid rfid, int dwFlags, IntPtr hToken, out IntPtr ppszPath);
        /// <summary>
        /// Standard COM result codes for the binding's return value. The failure codes have their
        /// high bit set, so they are cast unchecked to fit the int-based enum; for example,
        /// 0x80004005 is above int.MaxValue.
        /// </summary>
        public enum HRESULT
        {
            S_OK = 0x00,
            S_FALSE = 0x01,
            E_NOINTERFACE = unchecked((int)0x80004002),
            E_NOTIMPL = unchecked((int)0x80004001),
            E_FAIL = unchecked((int)0x80004005),
            E_UNEXPECTED = unchecked((int)0x8000FFFF),
            E_OUTOFMEMORY = unchecked((int)0x8007000E)
        };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stringDeviceId_in"></param>
        public CdDvd(string stringDeviceId_in)
        {
            // Stores the device ID without checking it. GetCdDvdPropertiesCallPowerShell returns
            // null without doing anything when the ID is null or empty.
            this.m_stringDeviceId = stringDeviceId_in;
        }

        /// <summary>
        /// Returns the full path of GetCdInfo.ps1 in the UserUtils\CdDvdBluray folder beside the
        /// program, or null when the folder or the script is missing. Error boxes appear only when
        /// the flag is true.
        /// </summary>
        public string GetCdInfoPowershellScript(bool boolShowErrors_in)
        {
            string stringGetCdInfoPowershellScritFullPath = null;

            // Note the following methods duplicate the following script code
            // \sn---\scripts\CD_DVD_BLURAY.ps1::Function::GetUserCdDvdBlurayDirectory (foldername)

            string stringGetUserCdDvdBlurayDirectory = Program.GetDllFullPath() + "UserUtils\\CdDvdBluray\\";

            // Caption used for both error boxes below.
            string stringCaption = "secRMM SafeCopy GetCdInfoPowershellScript";

            // A missing folder leaves the result null. The script file is checked only when the
            // folder exists.
            if (!Directory.Exists(stringGetUserCdDvdBlurayDirectory))
            {
                if (boolShowErrors_in == true)
                {
                    string stringErrorMessage = string.Format("Directory {0} not found.", stringGetUserCdDvdBlurayDirectory);
                    MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
            else
            {
                // Joined by plain concatenation, which works because the folder path above ends
                // with a backslash.
                string stringGetCdInfoPowershellScript = stringGetUserCdDvdBlurayDirectory + "GetCdInfo.ps1";

                if (System.IO.File.Exists(stringGetCdInfoPowershellScript))
                {
                    stringGetCdInfoPowershellScritFullPath = stringGetCdInfoPowershellScript;
                }
                else
                {
                    if (boolShowErrors_in == true)
                    {
                        string stringErrorMessage = string.Format("Powershell script {0} not found.", stringGetCdInfoPowershellScript);
                        MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                }
            }

            // Null when the script could not be found, whether or not an error box was shown.
            return stringGetCdInfoPowershellScritFullPath;
        }

        /// <summary>
        /// Get the properties of a CD/DVD/Blu-Ray drive and/or Cd/Dvd/Bluray disc.
        /// </summary>
        /// <param name="structTreeNodeTag_in"></param>
        /// <param name="boolShowErrors_in"></param>
        /// <returns></returns>
        public static XmlNodeList GetCdDvdProperties(ref structTreeNodeTag structTreeNodeTag_in, bool boolShowErrors_in)
        {
            // Flow: check the tag, query the drive through GetCdDvdPropertiesCallPowerShell,
            // replace the tag's unique properties with each returned Key/Value pair, then put back
            // the saved mount point. The returned list is null on any failure.
            XmlNodeList nodeLstCdDvdProperties = null;
            string stringErrorMessage = null;

            //-------------------------------------------------
            if (structTreeNodeTag_in == null)
            {
                // Input errors are collected in one message and reported once at the end, subject
                // to the show-errors flag.
                stringErrorMessage = "GetCdDvdProperties: structTreeNodeTag_in = null";
            }
            else
            {
                if (string.IsNullOrEmpty(structTreeNodeTag_in.m_stringDeviceId))
                {
                    stringErrorMessage = "GetCdDvdProperties: structTreeNodeTag_in.m_stringDeviceId = null";
                }
                else
                {
                    // A short-lived instance carries the device ID into the script call.
                    CdDvd cdDvd = new CdDvd(structTreeNodeTag_in.m_stringDeviceId);

                    // Save the existing mount point in case cd is an unlocked encrypted cd. 
                    string stringExistingMounOrAccessPoint = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringMountOrAccessPointLabel);

                    // On return the static GetCdInfo error field has been reset and possibly set
                    // again by this call, so it is read right afterwards.
                    nodeLstCdDvdProperties = cdDvd.GetCdDvdPropertiesCallPowerShell(boolShowErrors_in);
                    // Copies the script's error text. This can be non-null even when the node list
                    // is not, for example when the .err file has text.
                    stringErrorMessage = m_stringErrorMessageFromGetCdInfo;

                    // When the query fails, the existing properties are left untouched rather than
                    // cleared.
                    if (nodeLstCdDvdProperties != null)
                    {
                        //For safety delete existing unique properties before setting them.
                        if (!structTreeNodeTag_in.DictionaryUniquePropertiesIsEmpty())
                        {
                            // Clearing first stops stale keys from an earlier disc surviving when
                            // the new output lacks them.
                            structTreeNodeTag_in.DictionaryUniquePropertiesClear();
                        }

                        foreach (XmlNode xmlNode in nodeLstCdDvdProperties)
                        {
                            // Each Object element must carry both Key and Value attributes. A
                            // missing one makes the indexer return null, and .Value then throws a
                            // NullReferenceException.
                            string stringKey = xmlNode.Attributes["Key"].Value;
                            string stringValue = xmlNode.Attributes["Value"].Value;

                            structTreeNodeTag_in.SetUniqueProperty(stringKey, stringValue);
                        }
                    }

                    // Restore the saved existing mount point.
                    if (!string.IsNullOrEmpty(stringExistingMounOrAccessPoint))
                    {
                        // The clear above wiped the mount point. Restoring it after the loop means
                        // the saved value wins even if the script also reported one.
                        structTreeNodeTag_in.SetUniqueProperty(m_stringMountOrAccessPointLabel, stringExistingMounOrAccessPoint);
                    }
                }
            }

            // Both input errors and script errors end up here. Nothing is shown when the flag is
            // false, but the message still sits in the static field for script errors.
            if (stringErrorMessage != null)
            {
                if (boolShowErrors_in == true)
                {
                    string stringCaption = "secRMM SafeCopy GetCdDvdProperties";
                    MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }

            return nodeLstCdDvdProperties;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="boolShowErrors_in"></param>
        /// <returns></returns>
        public XmlNodeList GetCdDvdPropertiesCallPowerShell(bool boolShowErrors_in)
        {
            // Filled with the OutputErrorDebugFiles folder, where both the .out and .err files of
            // GetCdInfo.ps1 are looked up.
            string stringOutputErrorDebugFilesFolder = null;
            // Reset at the start so that a message left by an earlier call is not reported for
            // this one.
            m_stringErrorMessageFromGetCdInfo = null;
            XmlNodeList nodeLstCdDvdProperties = null;

            string stringCaption = "secRMM SafeCopy GetCdDvdProperties";

            // An empty device ID skips everything and returns null, with no error message.
            if (!string.IsNullOrEmpty(this.m_stringDeviceId))
            {
                // Null when the script is missing. The rest is then skipped, and the error boxes
                // appear only if the flag is set.
                string stringGetCdInfoPowerShellScript = GetCdInfoPowershellScript(boolShowErrors_in);
                if (!string.IsNullOrEmpty(stringGetCdInfoPowerShellScript))
                {
                    CallPowershell callPowershell = new CallPowershell();

                    // If set then use the SYSTEM account, not the user, to run the GetCdInfo script.
                    bool boolCDInfoUseSYSTEMAccount = Form1.m_boolCDInfoUseSYSTEMAccount;
                    // Set by whichever of the two call paths runs. The output is parsed only when
                    // this is true and the output file exists.
                    bool boolSuccess = false;

                    // May be null if the utilities folders are missing; the user has already been
                    // shown a message in that case.
                    stringOutputErrorDebugFilesFolder = GetUserCdDvdBlurayOutputErrorDebugDirectory();
                    string stringOutputFile = null;

                    // User path: the script runs under the current user, and CallPowershell
                    // reports where it wrote its output.
                    if (boolCDInfoUseSYSTEMAccount == false)
                    {
                        string stringDeviceId = this.m_stringDeviceId;
                        // Call returns 1 for success; any other value counts as failure.
                        boolSuccess = (1 == callPowershell.Call(stringGetCdInfoPowerShellScript, stringDeviceId, stringCaption, stringOutputErrorDebugFilesFolder));
                        // The output path is taken from the helper's return data, not built from
                        // the folder.
                        if (callPowershell.m_stringReturnData != null)
                        {
                             stringOutputFile = callPowershell.m_stringReturnData;
                        }
                    }
                    else
                    {
                        secRMMWMIProxy wmiProxy = new secRMMWMIProxy(null);
                        string stringUserNameWithNetbios = WindowsIdentity.GetCurrent().Name;

                        boolSuccess = callPowershell.CallPowershellScriptGetCdInfoThruSecRMMSafeCopyWMI(stringGetCdInfoPowerShellScript,
                            this.m_stringDeviceId,
                            stringUserNameWithNetbios,
                            stringOutputErrorDebugFilesFolder,
                            Form1.g_intDebugFlag,
                            wmiProxy);

                        if (boolSuccess == true)
                        {
                            // With the WMI path the output file name is fixed: the debug folder
                            // plus "GetCdInfo.ps1.out".
                            stringOutputFile = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder, "GetCdInfo.ps1");
                            stringOutputFile += CdDvd.m_stringOutFileExtension;
                        }
                        else
                        {
                            // Can still be replaced later by the text of GetCdInfo.ps1.err.
                            m_stringErrorMessageFromGetCdInfo = "Could not call GetCdInfo script.";
                        }
                    }

                    // File.Exists returns false for a null path, which covers a user-path call
                    // that returned no data.
                    if ((boolSuccess == true) && File.Exists(stringOutputFile) == true)
                    {
                        // A blank output file, such as from an empty drive, leaves the result null
                        // without an XML error. The file is read once for this check and again by
                        // Load.
                        if (!string.IsNullOrEmpty(File.ReadAllText(stringOutputFile).Trim()))
                        {
                            XmlDocument xmlDocumentProperties = new XmlDocument();
                            // With no resolver, DTDs and external entities in the output file are
                            // not fetched.
                            xmlDocumentProperties.XmlResolver = null;
                            try
                            {
                                xmlDocumentProperties.Load(stringOutputFile);
                                // Selects only direct children of the root element named Object.
                                // Each of these carries one Key/Value pair.
                                nodeLstCdDvdProperties = xmlDocumentProperties.DocumentElement.SelectNodes("Object");
                            }
                            catch (Exception e)
                            {
                                if (boolShowErrors_in == true)
                                {
                                    // A parse error is shown with the file path. It is not stored
                                    // in the static error field.
                                    MessageBox.Show("Error" + "\n" + stringOutputFile + "\n" + e.Message, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                                }
                            }
                        }

                        // The output file is kept when debugging is on, so it can be inspected.
                        // Otherwise it is deleted, even if parsing failed.
                        if (Form1.g_intDebugFlag == 0)
                        {
                            File.Delete(stringOutputFile);
                        }
                    }

                    // The script's error file sits next to its output file under the same base
                    // name.
                    string stringErrorFileName = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder, "GetCdInfo.ps1");
                    stringErrorFileName += m_stringErrorFileExtension;

                    if (System.IO.File.Exists(stringErrorFileName))
                    {
                        string stringErrorMessage = System.IO.File.ReadAllText(stringErrorFileName);
                        stringErrorMessage = stringErrorMessage.Trim();

                        // Non-blank error text takes the place of any earlier message, including
                        // "Could not call GetCdInfo script." It is recorded even when the output
                        // was parsed.
                        if (!string.IsNullOrEmpty(stringErrorMessage))
                        {
                            m_stringErrorMessageFromGetCdInfo = stringErrorMessage;
                        }
                    }
                }
            }

            // Null unless the output file existed, was non-blank and parsed as XML.
            return nodeLstCdDvdProperties;
        }

        /// <summary>
        /// Returns the Cd/Dvd/BluRay staging area.
        /// </summary>
        /// <param name="TreeNodeTargetText_in"></param>
        /// <returns></returns>
        public static string GetCdStagingArea(string TreeNodeTargetText_in)
        {
            // Result is the current user's CD burning staging folder, or null.
            string cdStagingArea = null;

            IntPtr intPtr = System.IntPtr.Zero;
            // Flags 0 and a zero token request the current user's folder with default behaviour.
            HRESULT hresult = SHGetKnownFolderPath(FOLDERID_CDBurning, 0, System.IntPtr.Zero, out intPtr);

            // PtrToStringUni returns null for a zero pointer, so a failed lookup gives null here.
            cdStagingArea = Marshal.PtrToStringUni(intPtr);

            return cdStagingArea;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringDriveLetter_in"></param>
        /// <returns></returns>
        public static bool DoesDriveHaveEncryptedDataFile(string stringDriveLetter_in)
        {
            // True when the normalised drive root holds EncryptedData.VHD. For example, "E"
            // becomes "E:\", then "E:\EncryptedData.VHD" is tested. File.Exists gives false for
            // missing files and for inaccessible paths, and null or empty input gives false.
            bool boolDoesDriveHaveEncryptedDataFile = false;

            string stringThreeCharacterDriveLetter = GetThreeCharacterDriveLetter(stringDriveLetter_in);
            if (!string.IsNullOrEmpty(stringThreeCharacterDriveLetter))
            {
                string stringEncryptedDataFileCompletePath = GetEncryptedDataFileCompletePath(stringThreeCharacterDriveLetter);

                if (!string.IsNullOrEmpty(stringEncryptedDataFileCompletePath))
                {
                    boolDoesDriveHaveEncryptedDataFile = File.Exists(stringEncryptedDataFileCompletePath);
                }
            }

            return boolDoesDriveHaveEncryptedDataFile;
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringDriveLetter_in"></param>
        /// <returns></returns>
        public static string GetEncryptedDataFileCompletePath(string stringDriveLetter_in)
        {
            // Builds "<drive>:\EncryptedData.VHD" from a drive letter in any form
            // GetThreeCharacterDriveLetter accepts. For example, "E:" becomes
            // "E:\EncryptedData.VHD".
            string stringEncryptedDataFileCompletePath = null;

            if (!string.IsNullOrEmpty(stringDriveLetter_in))
            {
                string stringThreeCharacterDriveLetter = GetThreeCharacterDriveLetter(stringDriveLetter_in);
                if (!string.IsNullOrEmpty(stringThreeCharacterDriveLetter))
                {
                    // Only a three-character root gets a path. Longer input such as "E:\Data"
                    // passes through the normaliser unchanged, so null is returned.
                    if (stringThreeCharacterDriveLetter.Length == 3)
                    {
                        stringEncryptedDataFileCompletePath = string.Format("{0}{1}{2}",
                            stringThreeCharacterDriveLetter, // 3 character driveletter with trailing \ 
                            "EncryptedData", // encrypted data file name
                            ".VHD"); // extension
                    }
                }
            }
            
            return stringEncryptedDataFileCompletePath;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringDriveLetter_in"></param>
        /// <returns></returns>
        public static string GetThreeCharacterDriveLetter(string stringDriveLetter_in)
        {
            // Normalises a drive letter to the "X:\" form: "E" becomes "E:\", "E:" becomes "E:\",
            // and "E:\" is returned unchanged. Any other length is returned unchanged, and null or
            // empty is returned as given.
            string stringThreeCharacterDriveLetter = stringDriveLetter_in;
            if (!string.IsNullOrEmpty(stringThreeCharacterDriveLetter))
            {
                if (stringThreeCharacterDriveLetter.Length != 3)
                {
                    if (stringThreeCharacterDriveLetter.Length == 1)
                    {
                        // After this step the value ends with "\", so the colon test below does
                        // not add a second backslash.
                        stringThreeCharacterDriveLetter += @":\";
                    }
                    // Handles the two-character "E:" form. Longer values ending in ":" also get a
                    // backslash but keep their length.
                    if (stringThreeCharacterDriveLetter.EndsWith(":"))
                    {
                        stringThreeCharacterDriveLetter += @"\";
                    }
                }
            }

            return stringThreeCharacterDriveLetter;
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringDrivePath_in"></param>
        /// <param name="TreeNodeDrive_in"></param>
        public static void RemoveEncryptedDataFileSupportFilesFromTreeView(string stringDrivePath_in, TreeNode TreeNodeDrive_in)
        {
            // Applies only to discs that hold EncryptedData.VHD, so the helper files on an
            // ordinary disc stay visible.
            if (DoesDriveHaveEncryptedDataFile(stringDrivePath_in))
            {
                // Remove all support files from under the Cd objects.  
                // This will simplify future handling of these objects.
                List<TreeNode> listTreeNodesToRemove = new List<TreeNode>();
                // Matches are collected first and removed in a second loop, because removing nodes
                // from a collection while enumerating it with foreach throws.
                foreach (TreeNode TreeNodeDriveLevel1 in TreeNodeDrive_in.Nodes)
                {
                    // Only direct children of the drive node are compared, with case-sensitive
                    // whole-name equality against the support-file list.
                    if (m_ListEncryptedDataFileSupportFiles.Contains(TreeNodeDriveLevel1.Text))
                    {
                        listTreeNodesToRemove.Add(TreeNodeDriveLevel1);
                    }
                }
                foreach (TreeNode TreeNodeDriveLevel1 in listTreeNodesToRemove)
                {
                    TreeNodeDrive_in.Nodes.Remove(TreeNodeDriveLevel1);
                }
                
                // If there are two or more EncryptedData.VHD nodes underneath the Cd, keep only the first one.
                listTreeNodesToRemove.Clear();
                // The same drive node is scanned a second time, this time for duplicate
                // encrypted-data nodes.
                foreach (TreeNode TreeNodeDriveLevel1 in TreeNodeDrive_in.Nodes)
                {
                    if (TreeNodeDriveLevel1.Text == CdDvd.m_stringCdDvdEncryptedFileName)
                    {
                        listTreeNodesToRemove.Add(TreeNodeDriveLevel1);
                    }
                }

                if (listTreeNodesToRemove.Count > 1)
                {
                    // Starting at index 1 keeps the first EncryptedData.VHD node in tree order and
                    // removes the rest.
                    for (int iIndex = 1; iIndex < listTreeNodesToRemove.Count; ++iIndex)
                    {
                        TreeNodeDrive_in.Nodes.Remove(listTreeNodesToRemove[iIndex]);
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ContextMenuStrip_in"></param>
        /// <param name="ArrayListOfToolStripItemNamesVisible_in"></param>
        /// <param name="ArrayListOfToolStripItemNamesNotVisible_in"></param>
        /// <param name="boolIsCd_in"></param>
        /// <param name="boolIsCdEncryptedDataVhd_in"></param>
        static public void SetContextMenuStripOnTreeViewForCd(ContextMenuStrip ContextMenuStrip_in,
            ArrayList ArrayListOfToolStripItemNamesVisible_in,
            ArrayList ArrayListOfToolStripItemNamesNotVisible_in,
            bool boolIsCd_in,
            bool boolIsCdEncryptedDataVhd_in)
        {
            // The names to show are applied first and the names to hide second, so a name in both
            // lists ends up hidden.
            foreach (string stringMenuItem in ArrayListOfToolStripItemNamesVisible_in)
            {
                // Find with true also searches submenus. Only the first item with the name is
                // changed, and a name with no match is skipped.
                ToolStripItem[] colToolStripItemArray = ContextMenuStrip_in.Items.Find(stringMenuItem, true);

                if (colToolStripItemArray.Length > 0)
                {
                    ToolStripItem toolStripItemCdDriveOperaton = colToolStripItemArray[0];
                    toolStripItemCdDriveOperaton.Visible = true;
                }
            }

            foreach (string stringMenuItem in ArrayListOfToolStripItemNamesNotVisible_in)
            {
                ToolStripItem[] colToolStripItemArray = ContextMenuStrip_in.Items.Find(stringMenuItem, true);

                if (colToolStripItemArray.Length > 0)
                {
                    ToolStripItem toolStripItemCdDriveOperaton = colToolStripItemArray[0];

                    toolStripItemCdDriveOperaton.Visible = false;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="structTreeNodeTag_in"></param>
        /// <returns></returns>
        public static string UnlockEncryptedCd(TreeNode TreeNode_in, ref structTreeNodeTag structTreeNodeTag_in)
        {
            // Null unless all the checks pass and an unlock is attempted. Otherwise it holds the
            // folder where the unlock program wrote its output and error files.
            string stringOutputErrorDebugFilesFolder = null;

            if ((TreeNode_in != null) && (structTreeNodeTag_in != null))
            {
                // Only nodes tagged as CD/DVD are handled. Anything else returns null silently.
                if (structTreeNodeTag_in.m_boolIsCdDvd)
                {
                    // The drive letter comes from the DriveLetter unique property set by
                    // GetCdDvdProperties, so properties must have been loaded first.
                    string stringDriveLetter = GetDriveLetter(structTreeNodeTag_in);
                    if (!string.IsNullOrEmpty(stringDriveLetter))
                    {
                        // Prefers the program on the disc itself and falls back to the local
                        // utilities folder.
                        string stringUnlockEncryptedCdProgram = CdDvd.GetUnlockEncryptedCdProgram(stringDriveLetter);
                        if (!string.IsNullOrEmpty(stringUnlockEncryptedCdProgram))
                        {
                            if (File.Exists(stringUnlockEncryptedCdProgram))
                            {
                                // For a drive letter such as "E:", this gives
                                // "E:\EncryptedData.VHD", which is passed to the program as the
                                // VHD path.
                                string stringEncryptedDataFileCompletePath = GetEncryptedDataFileCompletePath(stringDriveLetter);

                                // Picks the highest free drive letter, which becomes the drive the
                                // VHD is mounted on.
                                string stringTemporaryDrive = CdDvd.GetTemporaryDriveLetter();
                                // Stays null here. Because a temporary drive is always supplied,
                                // the folder argument is not used in the program's command line.
                                string stringTemporaryUniqueFolderToPlaceTheUnlockedData = null;

                                stringOutputErrorDebugFilesFolder = GetUserCdDvdBlurayOutputErrorDebugDirectory();

                                // Blocks until the program exits. The message returned is stored
                                // in the static unlock error field.
                                m_stringErrorMessageFromUnlockEncryptedCd = CallUnlockEncryptedCdProgram(stringUnlockEncryptedCdProgram, 
                                    stringEncryptedDataFileCompletePath,
                                    stringTemporaryDrive,
                                    stringTemporaryUniqueFolderToPlaceTheUnlockedData,
                                    stringOutputErrorDebugFilesFolder);
                                
                                if (!string.IsNullOrEmpty(m_stringErrorMessageFromUnlockEncryptedCd))
                                {
                                    // A user cancel gives the cancel sentinel. That is left
                                    // unreported, while any other message gets an error box.
                                    if (m_stringErrorMessageFromUnlockEncryptedCd != m_stringUserClickedCancelButtonInProgramUnlockEncryptedCdExe)
                                    {
                                        string stringCaption = "secRMM SafeCopy CallUnlockEncryptedCdProgram";
                                        MessageBox.Show("Error" + "\n" + m_stringErrorMessageFromUnlockEncryptedCd, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                                    }
                                }
                                else
                                {
                                    // With no error message, the program's output file is read to
                                    // record the mapping and add the mount node to the tree.
                                    ProcessUnlockEncryptedCdOutput(ref TreeNode_in,
                                        ref structTreeNodeTag_in,
                                        stringOutputErrorDebugFilesFolder);
                                }
                            }
                        }
                    }
                }
            }

            return stringOutputErrorDebugFilesFolder;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringUnlockEncryptedCdProgram_in"></param>
        /// <param name="stringEncryptedDataFileCompletePath_in"></param>
        /// <param name="stringTemporaryDrive_in"></param>
        /// <param name="stringTemporaryUniqueFolderToPlaceTheUnlockedData_in"></param>
        /// <param name="stringOutputErrorDebugFilesFolder_in"></param>
        /// <returns></returns>
        private static string CallUnlockEncryptedCdProgram(string stringUnlockEncryptedCdProgram_in, 
            string stringEncryptedDataFileCompletePath_in,
            string stringTemporaryDrive_in,
            string stringTemporaryUniqueFolderToPlaceTheUnlockedData_in,
            string stringOutputErrorDebugFilesFolder_in)
        {
            // Runs the unlock executable hidden and waits for it to finish. Returns null on
            // success, the cancel sentinel for exit code -9, or a message when the program is
            // missing, fails to start or throws.
            string stringErrorMessage = null;

            // Checked again here because this method receives the path directly.
            if (File.Exists(stringUnlockEncryptedCdProgram_in))
            {
                try
                {
                    string FileName = stringUnlockEncryptedCdProgram_in;

                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    // Quote character placed around path arguments so that paths containing spaces
                    // stay one argument.
                    const string stringParameterApostrophe = "\"";

                    string arguments = "";

                    // Example command line: -intDebug_in 0 -stringVhdCompleteFilePath_in
                    // "E:\EncryptedData.VHD" -stringDriveLetterForVhd_in Z:
                    // -stringOutputErrorDebugFilesFolder_in "…\OutputErrorDebugFiles".
                    arguments += "-intDebug_in " + Form1.g_intDebugFlag + " ";
                    arguments += "-stringVhdCompleteFilePath_in " + stringParameterApostrophe + stringEncryptedDataFileCompletePath_in + stringParameterApostrophe + " ";
                    
                    // A drive letter is used when one is supplied; otherwise a quoted folder path
                    // tells the program where to put the unlocked data.
                    if (!string.IsNullOrEmpty(stringTemporaryDrive_in))
                    {
                        arguments += "-stringDriveLetterForVhd_in " + stringTemporaryDrive_in + " ";
                    }
                    else
                    {
                        arguments += "-stringFolderNameForVhd_in " + stringParameterApostrophe + stringTemporaryUniqueFolderToPlaceTheUnlockedData_in + stringParameterApostrophe + " ";
                    }
                    // Without its trailing backslash, which would escape the closing quote.
                    arguments += "-stringOutputErrorDebugFilesFolder_in " + stringParameterApostrophe + CallPowershell.FixTrailingSlashAtEndOfPath(stringOutputErrorDebugFilesFolder_in) + stringParameterApostrophe;
                    
                    // The program runs with this application's own folder as its working
                    // directory, whichever copy of the program is started.
                    string workingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    // UseShellExecute must be false for CreateNoWindow to have any effect, and
                    // together they keep a console window from appearing.
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = false;
                    startInfo.FileName = FileName;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.Arguments = arguments;
                    startInfo.WorkingDirectory = workingDirectory;

                    Process exeProcess = new Process();
                    exeProcess.StartInfo = startInfo;
                    
                    // The wait cursor stays on for the whole blocking run and is reset in the
                    // finally block, even if Start throws.
                    Cursor.Current = Cursors.WaitCursor;
                    bool boolRunningOk = exeProcess.Start();

                    if (boolRunningOk == true)
                    {
                        // Blocks the calling thread until the process exits, so the GUI does not
                        // respond during an unlock.
                        exeProcess.WaitForExit();

                        // Once the blocking wait has returned the process has exited, so on the
                        // first pass WaitForExit(20000) returns true at once and the loop ends.
                        do
                        {
                            if (!exeProcess.HasExited)
                            {
                                exeProcess.Refresh();
                            }
                        }
                        while (!exeProcess.WaitForExit(20000));

                        // Only -9 is turned into a message. Other exit codes leave the result
                        // null, and the caller then reads the output file.
                        if (exeProcess.ExitCode == -9)
                        {
                            stringErrorMessage = CdDvd.m_stringUserClickedCancelButtonInProgramUnlockEncryptedCdExe;
                        }
                    }
                    else
                    {
                        stringErrorMessage = "ERROR: Process.Start failed.";
                    }
                }
                catch (Exception e)
                {
                    // Exceptions such as a failed launch come back as their message text rather
                    // than being rethrown.
                    stringErrorMessage = e.Message;
                }
                finally
                {
                    // Runs on every path through the try block, so the cursor never stays as a
                    // wait cursor.
                    Cursor.Current = Cursors.Default;
                }
            }
            else
            {
                // Reached when the executable vanished between lookup and call.
                stringErrorMessage = string.Format("ERROR: Program {0} not found.", stringUnlockEncryptedCdProgram_in);
            }

            return stringErrorMessage;
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringCdDriveLetter_in"></param>
        /// <param name="stringMountOrAccessPoint_in"></param>
        /// <param name="stringVhdCompleteFilePath_in"></param>
        private static void AddToDictionaryEncryptedDataVhdToCdMapping(string stringCdDriveLetter_in, 
            string stringMountOrAccessPoint_in, 
            string stringVhdCompleteFilePath_in)
        {
            // All three values must be non-empty; otherwise nothing is recorded and no error is
            // raised.
            if (!string.IsNullOrEmpty(stringCdDriveLetter_in))
            {
                if (!string.IsNullOrEmpty(stringMountOrAccessPoint_in))
                {
                    if (!string.IsNullOrEmpty(stringVhdCompleteFilePath_in))
                    {
                        // Works as an upsert keyed by the mount point. A second unlock onto the
                        // same mount point updates the existing entry in place rather than adding
                        // a duplicate.
                        if (m_DictionaryEncryptedDataVhdToCdMapping.ContainsKey(stringMountOrAccessPoint_in))
                        {
                            m_DictionaryEncryptedDataVhdToCdMapping[stringMountOrAccessPoint_in].m_stringCdDrive = stringCdDriveLetter_in;
                            m_DictionaryEncryptedDataVhdToCdMapping[stringMountOrAccessPoint_in].m_stringVhdPath = stringVhdCompleteFilePath_in;
                        }
                        else
                        {
                            EncryptedDataVhdToCdMapping encryptedDataVhdToCdMapping = new EncryptedDataVhdToCdMapping(stringVhdCompleteFilePath_in, stringCdDriveLetter_in);
                            m_DictionaryEncryptedDataVhdToCdMapping.Add(stringMountOrAccessPoint_in, encryptedDataVhdToCdMapping);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="structTreeNodeTag_in"></param>
        /// <param name="stringOutputErrorDebugFilesFolder_in"></param>
        /// <returns></returns>
        private static bool ProcessUnlockEncryptedCdOutput(ref TreeNode TreeNode_in,
            ref structTreeNodeTag structTreeNodeTag_in,
            string stringOutputErrorDebugFilesFolder_in)
        {
            // Result stays false in every path.
            bool boolIsErrorWithOutputFile = false;

            // The output file is named after the PowerShell script, "UnlockEncryptedCd.ps1.out",
            // even though an .exe was run.
            string stringUnlockEncryptedCdOutputFileCompletePath = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder_in, "UnlockEncryptedCd.ps1");
            stringUnlockEncryptedCdOutputFileCompletePath += m_stringOutFileExtension;

            if (File.Exists(stringUnlockEncryptedCdOutputFileCompletePath))
            {
                string stringCdDriveLetter = null;
                string stringMountOrAccessPoint = null;
                string stringVhdCompleteFilePath = null;

                // Exceptions from loading or reading the XML propagate to the caller.
                ProcessCdOutputXmlFile(stringUnlockEncryptedCdOutputFileCompletePath, out stringCdDriveLetter, out stringMountOrAccessPoint, out stringVhdCompleteFilePath);

                // The CD drive recorded comes from the node's tag, not from the CdDriveLetter
                // value in the output file.
                string stringDriveLetter = CdDvd.GetDriveLetter(structTreeNodeTag_in);
                AddToDictionaryEncryptedDataVhdToCdMapping(stringDriveLetter, stringMountOrAccessPoint, stringVhdCompleteFilePath);

                // Runs even if the mapping was not recorded, for example when the output lacked a
                // mount point.
                ProcessUnlockEncryptedCdOutputForTreeView(ref TreeNode_in, ref structTreeNodeTag_in, stringDriveLetter, stringMountOrAccessPoint);
            }

            return boolIsErrorWithOutputFile;
        }

        /// <summary>
        /// Set the encrypted data VHD text and tooltip on the target tree node..
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="stringCdDriveLetter_in"></param>
        /// <param name="stringMountOrAccessPoint_in"></param>
        public static void SetTextAndTooltipForEncryptedDataTreeNode(ref TreeNode TreeNode_in, string stringCdDriveLetter_in, string stringMountOrAccessPoint_in)
        {
            // Example: mount point "Z:" on CD "E:" gives the text "Z: encrypted data on Cd E:".
            TreeNode_in.Text = stringMountOrAccessPoint_in + " encrypted data on Cd " + stringCdDriveLetter_in;
            
            TreeNode_in.ToolTipText = "encrypted data";

            // A node without a tag gets a new structTreeNodeTag for the mount point, so the
            // BitLocker flag can be set next. A tag of any other type makes that cast throw
            // InvalidCastException.
            if (TreeNode_in.Tag == null)
            {
                structTreeNodeTag structTreeNodeTag_in = new structTreeNodeTag(
                    stringMountOrAccessPoint_in,
                    "unlocked encrypted data",
                    false,
                    false);
                // The BitLocker VHD flag is set after this block for both new and existing tags.
                TreeNode_in.Tag = structTreeNodeTag_in;
            }

            ((structTreeNodeTag)(TreeNode_in.Tag)).m_boolIsBitLockerVhd = true;
        }

        /// <summary>
        /// Process UnlockEncryptedCd.ps1 output and modify the target tree node with the provided information.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="structTreeNodeTag_in"></param>
        /// <param name="l_stringCdDriveLetter"></param>
        /// <param name="l_stringMountOrAccessPoint"></param>
        private static void ProcessUnlockEncryptedCdOutputForTreeView(ref TreeNode TreeNode_in, ref structTreeNodeTag structTreeNodeTag_in, string l_stringCdDriveLetter, string l_stringMountOrAccessPoint)
        {
            // The node must belong to a TreeView, since the search runs over its TreeView's root
            // nodes.
            if (TreeNode_in != null)
            {
                // Search all tree views to see if this mountoraccesspoint already exists (user may have mounted the same
                // encrpyted VHD twice and it mapped onto two Cds, the previous Cd is now unmounted).

                TreeNode NewTreeNodeMountOrAccessPoint = null;
                // Looks for an existing node whose text equals the mount point, one level below
                // each root.
                foreach (TreeNode TreeNodeRoot in TreeNode_in.TreeView.Nodes)
                {
                    foreach (TreeNode TreeNodeMedium in TreeNodeRoot.Nodes)
                    {
                        if (TreeNodeMedium.Text == l_stringMountOrAccessPoint)
                        {
                            NewTreeNodeMountOrAccessPoint = TreeNodeMedium;
                            // This break leaves only the inner loop. A match under a later root
                            // replaces one found under an earlier root.
                            break;
                        }
                    }
                }

                // If the mountoraccesspoint does not exist concurrently, then make it.
                if (NewTreeNodeMountOrAccessPoint == null)
                {
                    // When no node exists yet, a fresh node with only the mount-point text is
                    // made.
                    NewTreeNodeMountOrAccessPoint = new TreeNode(l_stringMountOrAccessPoint);
                }


                // If the drive letter of the encrypted data vhd matches then insert the mountoraccesspoint into the matching tree view node.
                foreach (TreeNode TreeNodeRoot in TreeNode_in.TreeView.Nodes)
                {
                    foreach (TreeNode TreeNodeMedium in TreeNodeRoot.Nodes)
                    {
                        // Substring test, e.g. a drive letter "E:" matches any level-1 node whose
                        // text contains "E:". Every matching node is handled.
                        if (TreeNodeMedium.Text.Contains(l_stringCdDriveLetter))
                        {
                            foreach (TreeNode TreeNodeLowOne in TreeNodeMedium.Nodes)
                            {
                                // Only the first EncryptedData.VHD child of each matching node
                                // receives the mount node.
                                if (TreeNodeLowOne.Text == CdDvd.m_stringCdDvdEncryptedFileName)
                                {
                                    // A TreeNode cannot sit in two places, and adding an attached
                                    // node throws. So a node that is already in a tree, including
                                    // one added on an earlier pass, is cloned first.
                                    if ((NewTreeNodeMountOrAccessPoint.TreeView != null) || (NewTreeNodeMountOrAccessPoint.Parent != null))
                                    {
                                        NewTreeNodeMountOrAccessPoint = (TreeNode)NewTreeNodeMountOrAccessPoint.Clone();
                                    }

                                    SetTextAndTooltipForEncryptedDataTreeNode(ref NewTreeNodeMountOrAccessPoint, l_stringCdDriveLetter, l_stringMountOrAccessPoint);

                                    // Adds the mount node as a child of the EncryptedData.VHD
                                    // node, then expands the path so it can be seen.
                                    TreeNodeLowOne.Nodes.Add(NewTreeNodeMountOrAccessPoint);

                                    TreeNodeMedium.Expand();
                                    TreeNodeLowOne.Expand();
                                    NewTreeNodeMountOrAccessPoint.Expand();

                                    // Stops after the first EncryptedData.VHD child; the outer
                                    // loops continue to other matching drives.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the Cd drive letter associated with the unlocked encrypted data VHD. 
        /// </summary>
        /// <param name="stringMountOrAccessPoint_in">Drive or path of the unlocked encrypted data VHD</param>
        /// <returns>String indicating the Cd drive letter</returns>
        public static string GetUnlockedEncryptedDataVhdAssociatedCdDriveLetter(string stringMountOrAccessPoint_in)
        {
            // Direct lookup by mount point. Returns null for null or empty input or an unknown
            // key.
            string stringDriveLetter = null;

            if (!string.IsNullOrEmpty(stringMountOrAccessPoint_in))
            {
                if (m_DictionaryEncryptedDataVhdToCdMapping.ContainsKey(stringMountOrAccessPoint_in))
                {
                    stringDriveLetter = m_DictionaryEncryptedDataVhdToCdMapping[stringMountOrAccessPoint_in].m_stringCdDrive;
                }
            }

            return stringDriveLetter;
        }

        /// <summary>
        /// Get the access path or mount point of the unlocked encrypted data VHD. 
        /// </summary>
        /// <param name="stringCdDrive_in">Cd drive letter</param>
        /// <returns>String indicating the selected drive or path or AcessPaths</returns>
        public static string GetUnlockedEncryptedDataVhdAssociatedMountOrAccessPoint(string stringCdDrive_in)
        {
            // Reverse lookup: finds the mount point recorded for a CD drive, and drops the entry
            // when a drive-style mount point has disappeared.
            string stringMountOrAccessPoint = null;

            if (!string.IsNullOrEmpty(stringCdDrive_in))
            {
                // Takes the first entry whose CD drive is equal. Dictionary enumeration order is
                // unspecified, so with several entries for one CD, which one is returned is not
                // fixed.
                foreach (KeyValuePair<string, CdDvd.EncryptedDataVhdToCdMapping> dictionaryEntry in m_DictionaryEncryptedDataVhdToCdMapping)
                {
                    if (dictionaryEntry.Value.m_stringCdDrive == stringCdDrive_in)
                    {
                        stringMountOrAccessPoint = dictionaryEntry.Key;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(stringMountOrAccessPoint))
                {
                    // Only two-character drive keys such as "Z:" are checked for existence.
                    // Folder-path keys are returned without checking.
                    if ((stringMountOrAccessPoint.Length == 2) && stringMountOrAccessPoint.EndsWith(":"))
                    {
                        // Example: key "Z:" is tested as "Z:\". If that root is gone, the entry is
                        // removed and null is returned, so the same letter can be reused later
                        // without a false match.
                        if (!Directory.Exists(stringMountOrAccessPoint + @"\"))
                        {
                            // N.B. If the user unlocked an encrypted Cd and clicked X or alt + F4 so the form closed the mount or access point 
                            // mapping above would remain in the dictionary.  If the user later mounted another Cd and this same driveletter were used this could cause a problem.
                            // Look for this situation and correct it by returning null instead of driveletter.
                            // Remove the drive mapping.  In this case the Cd would be lost. A re-insert of the CD would need to occur.
                            RemoveMountOrAccessPointFromDictionaryEncryptedDataVhdToCdMapping(stringMountOrAccessPoint);
                            stringMountOrAccessPoint = null;
                        }
                    }
                }
            }

            return stringMountOrAccessPoint;
        }

        /// <summary>
        /// N.B. If the VHD being tested is right, but the Cd is different than what was being tested, then the mapping should be corrected.
        /// </summary>
        /// <param name="stringMountOrAccessPoint_in"></param>
        /// <returns></returns>
        public static string GetUnlockedEncryptedDataVhdAssociatedCdDriveLetterUsingOutFile(string stringMountOrAccessPoint_in)
        {
            // Rebuilds a lost mapping from the last UnlockEncryptedCd.ps1.out file. Returns that
            // file's CD drive letter only when its mount point equals the one asked for; otherwise
            // returns null.
            string stringCdDriveLetter = null;

            if (!string.IsNullOrEmpty(stringMountOrAccessPoint_in))
            {
                string stringOutputErrorDebugFilesFolder = GetUserCdDvdBlurayOutputErrorDebugDirectory();
                if (stringOutputErrorDebugFilesFolder != null)
                {
                    // Plain concatenation works because the debug folder path ends with a
                    // backslash.
                    string stringUnlockEncryptedCdOutputFileCompletePath = string.Format("{0}{1}", stringOutputErrorDebugFilesFolder, "UnlockEncryptedCd.ps1.out");
                    if (File.Exists(stringUnlockEncryptedCdOutputFileCompletePath))
                    {
                        string stringCdDriveLetterFromOutputFile = null;
                        string stringMountOrAccessPointFromOutputFile = null;
                        string stringVhdCompleteFilePath = null;

                        // Exceptions from loading the XML propagate to the caller.
                        ProcessCdOutputXmlFile(stringUnlockEncryptedCdOutputFileCompletePath, out stringCdDriveLetterFromOutputFile, out stringMountOrAccessPointFromOutputFile, out stringVhdCompleteFilePath);

                        if (!string.IsNullOrEmpty(stringMountOrAccessPointFromOutputFile))
                        {
                            // Exact, case-sensitive match. An output file left by an unlock of
                            // some other VHD is ignored.
                            if (stringMountOrAccessPointFromOutputFile == stringMountOrAccessPoint_in)
                            {
                                // Re-adds or corrects the entry, so later calls to
                                // GetUnlockedEncryptedDataVhdAssociatedMountOrAccessPoint find it
                                // again.
                                AddToDictionaryEncryptedDataVhdToCdMapping(stringCdDriveLetterFromOutputFile, stringMountOrAccessPointFromOutputFile, stringVhdCompleteFilePath);
                                stringCdDriveLetter = stringCdDriveLetterFromOutputFile;
                            }
                        }
                    }
                }
            }

            return stringCdDriveLetter;
        }

        /// <summary>
        /// Create a Cd.
        /// Execute the PowerShell script CreateCd.ps1 which will call FormatSingleCd.ps1, EncryptCd.ps1, and
        /// UnlockEncryptedCd.ps1.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="structTreeNodeTag_in"></param>
        /// <param name="stringPassword_in"></param>
        /// <param name="stringFolderWithFiles_in">Folder containing UserUtils\CdDvdBluray scripts, programs, help file.</param>
        /// <param name="stringFinalizeCd_in"></param>
        /// <param name="stringOverwriteExistingOnCd_in"></param>
        /// <returns></returns>
        public static string CreateCd(TreeNode TreeNode_in, structTreeNodeTag structTreeNodeTag_in, string stringPassword_in, string stringFolderWithFiles_in, string stringFinalizeCd_in, string stringOverwriteExistingOnCd_in)
        {
            // Null unless the CreateCd script was actually started. Callers then use it to find
            // the script files.
            string stringOutputErrorDebugFilesFolder = null;

            // Cleared first, so after the call a null or empty value means the creation reported
            // no error.
            m_stringErrorMessageFromCreateCd = null;

            if (TreeNode_in != null)
            {
                if (structTreeNodeTag_in != null)
                {
                    if (structTreeNodeTag_in.m_boolIsCdDvd)
                    {
                        // A CD node with no DriveLetter property gives null here, and the method
                        // then returns quietly.
                        string stringDriveLetter = GetDriveLetter(structTreeNodeTag_in);

                        if (!string.IsNullOrEmpty(stringDriveLetter))
                        {
                            // Disc creation always runs through the WMI provider, unlike the
                            // property query, which may run as the user.
                            secRMMWMIProxy wmiProxy = new secRMMWMIProxy(null);

                            string stringUserNameWithNetbios = WindowsIdentity.GetCurrent().Name;

                            CallPowershell callPowershell = new CallPowershell();

                            stringOutputErrorDebugFilesFolder = GetUserCdDvdBlurayOutputErrorDebugDirectory();

                            // The caller's temp path is passed through so the scripts have a
                            // working location that belongs to the caller.
                            string stringSystemTemporaryUserProfileDirectory = System.IO.Path.GetTempPath();

                            bool boolSuccess = callPowershell.CallPowershellScriptCreateCdThruSecRMMSafeCopyWMI(stringDriveLetter,
                                stringPassword_in, 
                                stringFolderWithFiles_in,
                                stringFinalizeCd_in,
                                stringOverwriteExistingOnCd_in,
                                stringUserNameWithNetbios,
                                stringOutputErrorDebugFilesFolder,
                                stringSystemTemporaryUserProfileDirectory,
                                Form1.g_intDebugFlag,
                                wmiProxy);
                            
                            // Failure to start the script is shown at once and does not set the
                            // static error field.
                            if (boolSuccess == false)
                            {
                                string stringCaption = "secRMM SafeCopy CreateCd";
                                MessageBox.Show("Error" + "\n" + "Could not call" + " " + "CreateCd" + " script.", stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                            }
                            else
                            {
                                // Reads the first existing .err file of the script chain. Any
                                // non-empty text, including whitespace, counts as an error.
                                m_stringErrorMessageFromCreateCd = ProcessCreateCdErrors(stringOutputErrorDebugFilesFolder);

                                if (string.IsNullOrEmpty(m_stringErrorMessageFromCreateCd))
                                {
                                    // The output file is read only when no error text was found.
                                    ProcessCreateCdOutput(ref structTreeNodeTag_in, stringOutputErrorDebugFilesFolder);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Wrong input fills the static error field instead of showing a box; the
                        // folder result stays null.
                        m_stringErrorMessageFromCreateCd = "ERROR: CdDvd.CreateCd: structTreeNodeTag_in.m_boolIsCdDvd = false";
                    }
                }
                else
                {
                    m_stringErrorMessageFromCreateCd = "ERROR: CdDvd.CreateCd: structTreeNodeTag_in is null.";
                }
            }
            else
            {
                m_stringErrorMessageFromCreateCd = "ERROR: CdDvd.CreateCd: TreeNode_in is null.";
            }

            return stringOutputErrorDebugFilesFolder;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringOutputErrorDebugFilesFolder_in"></param>
        /// <returns></returns>
        private static string ProcessCreateCdErrors(string stringOutputErrorDebugFilesFolder_in)
        {
            // Priority order: FormatCd.ps1.err, then EncryptCd.ps1.err, then CreateCd.ps1.err.
            // Only the first file that exists is read; later steps' files are ignored. Returns
            // null when none exists.
            string stringErrorMessage = null;

            string stringFileName = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder_in, "FormatCd.ps1");
            stringFileName += m_stringErrorFileExtension;

            if (System.IO.File.Exists(stringFileName))
            {
                // Returned untrimmed. An existing but empty file gives "", which the caller treats
                // as no error.
                stringErrorMessage = System.IO.File.ReadAllText(stringFileName);
            }
            else
            {
                stringFileName = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder_in, "EncryptCd.ps1");
                stringFileName += m_stringErrorFileExtension;

                if (System.IO.File.Exists(stringFileName))
                {
                    stringErrorMessage = System.IO.File.ReadAllText(stringFileName);
                }
                else
                {
                    stringFileName = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder_in, "CreateCd.ps1");
                    stringFileName += m_stringErrorFileExtension;

                    if (System.IO.File.Exists(stringFileName))
                    {
                        stringErrorMessage = System.IO.File.ReadAllText(stringFileName);
                    }
                }
            }

            return stringErrorMessage;
        }

        /// <summary>
        /// Process the output file of EncryptCd.ps1 in the CreateCd.ps1 output folder.
        /// </summary>
        /// <param name="structTreeNodeTag_in"></param>
        /// <param name="stringOutputErrorDebugFilesFolder_in"></param>
        /// <returns></returns>
        private static bool ProcessCreateCdOutput(ref structTreeNodeTag structTreeNodeTag_in, string stringOutputErrorDebugFilesFolder_in)
        {
            // Becomes true when EncryptCd.ps1.out reports a mount or access point. It stays false
            // when the file is missing or names none.
            bool boolIsErrorWithOutputFile = false;

            string stringMountOrAccessPoint = null;

            string stringEncryptCdOutputFileCompletePath = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder_in, "EncryptCd.ps1");
            stringEncryptCdOutputFileCompletePath += m_stringOutFileExtension;

            if (File.Exists(stringEncryptCdOutputFileCompletePath))
            {
                string stringCdDriveLetter = null;
                string stringVhdCompleteFilePath = null;

                // Exceptions from loading the XML propagate to the caller.
                ProcessCdOutputXmlFile(stringEncryptCdOutputFileCompletePath, out stringCdDriveLetter, out stringMountOrAccessPoint, out stringVhdCompleteFilePath);

                if (!string.IsNullOrEmpty(stringMountOrAccessPoint))
                {
                    boolIsErrorWithOutputFile = true;
                }
            }

            return boolIsErrorWithOutputFile;
        }

        /// <summary>
        /// Unmounts a Cd that was intended to be the Cd encrypted data VHD.
        /// Executes the program UnmountCd.exe.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="structTreeNodeTag_in"></param>
        /// <param name="intSaveMountOrAccessPointBackToCd_in"></param>
        /// <param name="intFinalizeCd_in"></param>
        /// <returns>The output, error and debug files folder.</returns>
        public static string UnmountCd(TreeNode TreeNode_in, structTreeNodeTag structTreeNodeTag_in,
            int intSaveMountOrAccessPointBackToCd_in,
            int intFinalizeCd_in)
        {
            // Null unless the unmount program was located and called. Callers use it to find the
            // program's output and error files.
            string stringOutputErrorDebugFilesFolder = null;

            // Cleared first, so a later null means no error was reported by this call.
            m_stringErrorMessageFromUnmountCd = null;

            if (TreeNode_in != null)
            {
                if (structTreeNodeTag_in != null)
                {
                    if (structTreeNodeTag_in.m_boolIsCdDvd)
                    {
                        string stringDriveLetter = GetDriveLetter(structTreeNodeTag_in);
                        if (!string.IsNullOrEmpty(stringDriveLetter))
                        {
                            // Uses the copy on the disc when present; otherwise uses the local
                            // utilities folder.
                            string stringUnmountCdProgram = CdDvd.GetUnmountCdProgram(stringDriveLetter);
                            if (!string.IsNullOrEmpty(stringUnmountCdProgram))
                            {
                                if (File.Exists(stringUnmountCdProgram))
                                {
                                    // Null when the disc has no recorded unlocked VHD, or its
                                    // drive-style mount point no longer exists. In that case the
                                    // mount-point argument is left out of the command line.
                                    string stringMountOrAccessPoint = GetUnlockedEncryptedDataVhdAssociatedMountOrAccessPoint(stringDriveLetter);

                                    stringOutputErrorDebugFilesFolder = GetUserCdDvdBlurayOutputErrorDebugDirectory();

                                    m_stringErrorMessageFromUnmountCd = CallUnmountCdProgram(stringUnmountCdProgram, 
                                        stringDriveLetter, 
                                        stringMountOrAccessPoint,
                                        intSaveMountOrAccessPointBackToCd_in, 
                                        intFinalizeCd_in, 
                                        stringOutputErrorDebugFilesFolder);
                                
                                    // A cancel in UnmountCd.exe gives the cancel sentinel, which
                                    // is left unreported; any other message is shown.
                                    if (!string.IsNullOrEmpty(m_stringErrorMessageFromUnmountCd))
                                    {
                                        if (m_stringErrorMessageFromUnmountCd != m_stringUserClickedCancelButtonInProgramUnmountCdExe)
                                        {
                                            string stringCaption = "secRMM SafeCopy CallUnmountCdProgram";
                                            MessageBox.Show("Error" + "\n" + m_stringErrorMessageFromUnmountCd, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                                        }
                                    }
                                    else
                                    {
                                        // With no error, the output file decides which dictionary
                                        // entry to remove.
                                        ProcessUnmountCdOutput(ref structTreeNodeTag_in, stringOutputErrorDebugFilesFolder);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        m_stringErrorMessageFromUnmountCd = "ERROR: CdDvd.UnmountCd: structTreeNodeTag_in.m_boolIsCdDvd = false";
                    }
                }
                else
                {
                    m_stringErrorMessageFromUnmountCd = "ERROR: CdDvd.UnmountCd: structTreeNodeTag_in is null.";
                }
            }
            else
            {
                m_stringErrorMessageFromUnmountCd = "ERROR: CdDvd.UnmountCd: TreeNode_in is null.";
            }

            return stringOutputErrorDebugFilesFolder;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringUnmountCdProgram_in"></param>
        /// <param name="stringCdDriveLetter_in"></param>
        /// <param name="stringMountOrAccessPoint_in"></param>
        /// <param name="intSaveMountOrAccessPointBackToCd_in"></param>
        /// <param name="intFinalizeCd_in"></param>
        /// <param name="stringOutputErrorDebugFilesFolder_in"></param>
        /// <returns></returns>
        private static string CallUnmountCdProgram(string stringUnmountCdProgram_in, 
            string stringCdDriveLetter_in,
            string stringMountOrAccessPoint_in,
            int intSaveMountOrAccessPointBackToCd_in,
            int intFinalizeCd_in,
            string stringOutputErrorDebugFilesFolder_in)
        {
            // Runs UnmountCd.exe hidden and waits for it. Results follow the same pattern as the
            // unlock call: null on success, the cancel sentinel for exit code -9, or an error
            // message.
            string stringErrorMessage = null;

            if (File.Exists(stringUnmountCdProgram_in))
            {
                try
                {
                    string FileName = stringUnmountCdProgram_in;

                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    const string stringParameterApostrophe = "\"";

                    string arguments = "";

                    arguments += "-intDebug_in " + Form1.g_intDebugFlag + " ";
                    // Example command line: -intDebug_in 0 -stringCdDriveLetter_in "E:"
                    // -stringMountOrAccessPoint_in Z: -intSaveMountOrAccessPointBackToCd_in 1
                    // -intFinalizeCd_in 0 -stringOutputErrorDebugFilesFolder_in
                    // "…\OutputErrorDebugFiles".
                    arguments += "-stringCdDriveLetter_in " + stringParameterApostrophe + stringCdDriveLetter_in + stringParameterApostrophe + " ";

                    if (!string.IsNullOrEmpty(stringMountOrAccessPoint_in))
                    {
                        // Added without quotes, as one token, and only when a mount point is
                        // known.
                        arguments += "-stringMountOrAccessPoint_in " + stringMountOrAccessPoint_in + " ";
                    }

                    // The two integer options are written as decimal text, always present, and
                    // passed through unchanged from the caller.
                    arguments += "-intSaveMountOrAccessPointBackToCd_in " + intSaveMountOrAccessPointBackToCd_in + " ";
                    arguments += "-intFinalizeCd_in " + intFinalizeCd_in + " ";

                    // Without its trailing backslash, which would escape the closing quote.
                    arguments += "-stringOutputErrorDebugFilesFolder_in " + stringParameterApostrophe + CallPowershell.FixTrailingSlashAtEndOfPath(stringOutputErrorDebugFilesFolder_in) + stringParameterApostrophe;

                    // The working directory is this application's folder, even when the program
                    // runs from the disc.
                    string workingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = false;
                    startInfo.FileName = FileName;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.Arguments = arguments;
                    startInfo.WorkingDirectory = workingDirectory;

                    Process exeProcess = new Process();
                    exeProcess.StartInfo = startInfo;

                    Cursor.Current = Cursors.WaitCursor;
                    bool boolRunningOk = exeProcess.Start();

                    if (boolRunningOk == true)
                    {
                        // Blocks the calling thread until the program exits; the following loop
                        // then ends on its first pass.
                        exeProcess.WaitForExit();

                        do
                        {
                            if (!exeProcess.HasExited)
                            {
                                exeProcess.Refresh();
                            }
                        }
                        while (!exeProcess.WaitForExit(20000));

                        // Only -9 is treated as a cancel. Other exit codes leave the result null,
                        // so the output file is processed.
                        if (exeProcess.ExitCode == -9)
                        {
                            stringErrorMessage = CdDvd.m_stringUserClickedCancelButtonInProgramUnmountCdExe;
                        }
                    }
                    else
                    {
                        stringErrorMessage = "ERROR: Process.Start failed.";
                    }
                }
                catch (Exception e)
                {
                    // Launch and runtime exceptions are returned as their message text.
                    stringErrorMessage = e.Message;
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
            else
            {
                stringErrorMessage = string.Format("ERROR: Program {0} not found.", stringUnmountCdProgram_in);
            }

            return stringErrorMessage;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringMountOrAccessPoint_in"></param>
        public static bool RemoveMountOrAccessPointFromDictionaryEncryptedDataVhdToCdMapping(string stringMountOrAccessPoint_in)
        {
            // True only when the key was present and has been removed. Null, empty or unknown keys
            // return false and change nothing.
            bool boolEntryRemoved = false;

            if (!string.IsNullOrEmpty(stringMountOrAccessPoint_in))
            {
                // Skips the lookup when the dictionary is empty.
                if (m_DictionaryEncryptedDataVhdToCdMapping.Count > 0)
                {
                    boolEntryRemoved = m_DictionaryEncryptedDataVhdToCdMapping.ContainsKey(stringMountOrAccessPoint_in);
                    if (boolEntryRemoved)
                    {
                        m_DictionaryEncryptedDataVhdToCdMapping.Remove(stringMountOrAccessPoint_in);
                    }
                }
            }

            return boolEntryRemoved;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="structTreeNodeTag_in"></param>
        /// <param name="stringOutputErrorDebugFilesFolder_in"></param>
        /// <returns></returns>
        private static bool ProcessUnmountCdOutput(ref structTreeNodeTag structTreeNodeTag_in, string stringOutputErrorDebugFilesFolder_in)
        {
            // Removes the mapping named by the MountOrAccessPoint value in UnmountCd.ps1.out.
            // Returns false when the file is missing or names no known mount point.
            bool boolIsEntryRemoved = false;

            string stringUnmountCdOutputFileCompletePath = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder_in, "UnmountCd.ps1");
            stringUnmountCdOutputFileCompletePath += m_stringOutFileExtension;

            if (File.Exists(stringUnmountCdOutputFileCompletePath))
            {
                string stringCdDriveLetter = null;
                string stringMountOrAccessPoint = null;
                string stringVhdCompleteFilePath = null;

                // Exceptions from loading the XML propagate to the caller.
                ProcessCdOutputXmlFile(stringUnmountCdOutputFileCompletePath, out stringCdDriveLetter, out stringMountOrAccessPoint, out stringVhdCompleteFilePath);

                boolIsEntryRemoved = RemoveMountOrAccessPointFromDictionaryEncryptedDataVhdToCdMapping(stringMountOrAccessPoint);
            }

            return boolIsEntryRemoved;
        }

        /// <summary>
        /// Process PowerShell CdCreate and CdFinalize script output.
        /// </summary>
        /// <param name="stringOutputXmlFile_in"></param>
        /// <param name="stringCdDriveLetter_out"></param>
        /// <param name="stringMountOrAccessPoint_out"></param>
        /// <param name="stringVhdCompleteFilePath_out"></param>
        public static void ProcessCdOutputXmlFile(string stringOutputXmlFile_in, out string stringCdDriveLetter_out, out string stringMountOrAccessPoint_out, out string stringVhdCompleteFilePath_out)
        {
            // Every output is null unless the file contains the matching key.
            stringCdDriveLetter_out = null; 
            stringMountOrAccessPoint_out = null;
            stringVhdCompleteFilePath_out = null;

            XmlDocument xmlDocumentCdCreateOrCdFinalizeOutputFile = new XmlDocument();
            // No resolver, so DTDs and external entities in the script output are not fetched.
            xmlDocumentCdCreateOrCdFinalizeOutputFile.XmlResolver = null;
            // Load throws when the file is missing or is not well-formed XML; none of the callers
            // shown catch it.
            xmlDocumentCdCreateOrCdFinalizeOutputFile.Load(stringOutputXmlFile_in);

            // The leading // matches Object elements under an Objects element at any depth.
            XmlNodeList nodelstCdCreateOrCdFinalizeOutputFile = xmlDocumentCdCreateOrCdFinalizeOutputFile.SelectNodes("//Objects/Object");
            foreach (XmlNode xmlNodeCdCreateOrCdFinalize in nodelstCdCreateOrCdFinalizeOutputFile)
            {
                // An Object without a Key or Value attribute makes .Value throw a
                // NullReferenceException.
                string stringKey = xmlNodeCdCreateOrCdFinalize.Attributes["Key"].Value;
                string stringValue = xmlNodeCdCreateOrCdFinalize.Attributes["Value"].Value;

                // Keys are compared exactly. A key that repeats overwrites the earlier value, and
                // any other key is ignored.
                if (stringKey == m_stringMountOrAccessPointLabel)
                {
                    stringMountOrAccessPoint_out = stringValue;
                }
                else if (stringKey == "VhdCompleteFilePath")
                {
                    stringVhdCompleteFilePath_out = stringValue;
                }
                else if (stringKey == "CdDriveLetter")
                {
                    stringCdDriveLetter_out = stringValue;
                }
            }
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static string GetTemporaryDriveLetter()
        {
            // Returns the highest free drive letter from C to Z in the "X:" form.
            ArrayList letterList = new ArrayList(26);
            // Create list of all possible drive letters
            for (int i = 65; i < 91; i++)
            {
                // Codes 65 to 90 are 'A' to 'Z', giving 26 entries.
                letterList.Add(Convert.ToChar(i));
            }

            // Remove all drive letters that are already taken.
            foreach (string driveLetter in System.IO.Directory.GetLogicalDrives())
            {
                // GetLogicalDrives returns roots such as "C:\"; the first character is the letter
                // to remove.
                letterList.Remove(driveLetter[0]);
            }

            // A and B are never handed out, even when free. Example: with C, D and E in use this
            // gives "Z:", and with Z also in use it gives "Y:". With every letter from C to Z
            // taken the list is empty, and the indexing that follows throws
            // ArgumentOutOfRangeException.
            letterList.Remove('A');
            letterList.Remove('B');

            // use the last available drive letter
            string temporaryDrive = letterList[letterList.Count - 1] + ":";

            return temporaryDrive;
        }

        /// <summary>
        /// Creates a unique temporary folder for the unlocked data of a Cd.
        /// </summary>
        /// <returns></returns>
        public static string GetTemporaryUniqueFolder(string stringDriveLetterOneCharacter_in)
        {
            // Creates and returns a new folder under the temp path. For drive "E", the subfolder
            // is "EncryptedDataFromCd_E", and a random name is added under it.
            string path;

            // Create a path using GetTempPath, a subdirectory for the drive and then a random name
            // which must be strictly alphanumeric.
            string stringSecRMMSafeCopyPath = System.IO.Path.GetTempPath();

            // The argument is used as given, so the caller supplies a single letter such as "E".
            string stringDirectory = string.Format("EncryptedDataFromCd_{0}",
                stringDriveLetterOneCharacter_in);

            string stringSubFolder = System.IO.Path.Combine(stringSecRMMSafeCopyPath, stringDirectory);

            // GetRandomFileName gives a random name with a dot, e.g. "abcd1234.xyz", which becomes
            // "abcd1234xyz" once dots are removed.
            string randomFile = System.IO.Path.GetRandomFileName();
            path = System.IO.Path.Combine(stringSubFolder, randomFile);
            // But dont like periods.
            path = path.Replace(".", "");

            // Tries a fresh random name while the chosen path already exists.
            while (System.IO.Directory.Exists(path))
            {
                randomFile = System.IO.Path.GetRandomFileName();
                path = System.IO.Path.Combine(stringDirectory, randomFile);
                path = path.Replace(".", "");
            }

            // CreateDirectory also makes missing parent folders, so the "EncryptedDataFromCd_"
            // subfolder need not exist beforehand.
            return System.IO.Directory.CreateDirectory(path).FullName;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static bool IsTreeNodeACd(TreeNode TreeNode_in)
        {
            // True only for a node one level below a root whose tag is a structTreeNodeTag marked
            // as CD/DVD.
            bool boolIsTreeNodeACd = false;

            if (TreeNode_in != null)
            {
                // Level 1 means a drive node directly under a root, matching the tree shape the
                // other helpers here expect.
                if (TreeNode_in.Level == 1)
                {
                    if (TreeNode_in.Tag != null)
                    {
                        if (TreeNode_in.Tag is structTreeNodeTag)
                        {
                            if (((structTreeNodeTag)TreeNode_in.Tag).m_boolIsCdDvd)
                            {
                                boolIsTreeNodeACd = true;
                            }
                        }
                    }
                }
            }

            return boolIsTreeNodeACd;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static bool IsTreeNodeCDEncryptedDataVhd(TreeNode TreeNode_in)
        {
            // True for an EncryptedData.VHD node two levels down whose parent drive node is tagged
            // as CD/DVD.
            bool boolIsTreeNodeCDEncryptedDataVhd = false;

            if (TreeNode_in != null)
            {
                if (TreeNode_in.Level == 2)
                {
                    if (TreeNode_in.Text == CdDvd.m_stringCdDvdEncryptedFileName)
                    {
                        // A node at level 2 always has a parent, so Parent is not null here.
                        if (TreeNode_in.Parent.Tag != null)
                        {
                            if (TreeNode_in.Parent.Tag is structTreeNodeTag)
                            {
                                if (((structTreeNodeTag)(TreeNode_in.Parent.Tag)).m_boolIsCdDvd)
                                {
                                    boolIsTreeNodeCDEncryptedDataVhd = true;
                                }
                            }
                        }
                    }
                }
            }

            return boolIsTreeNodeCDEncryptedDataVhd;
        }

        /// <summary>
        /// Removes the part up to and including EncryptedData.VHD\ from a tree node path to get the actual data file path.
        /// </summary>
        /// <param name="stringTreeNodePath_in">Path to be modified to remove the virtual path.</param>
        /// <returns>The path to the file.</returns>
        public static string GetDiskPathFromEncryptedCdPath(string stringTreeNodePath_in)
        {
            // Example: "E:\EncryptedData.VHD\Docs\a.txt" has the name at index 3, so the cut
            // starts at 3 + 17 + 1 = 21 and the result is "Docs\a.txt".
            string stringDiskPath = stringTreeNodePath_in;
            if (!string.IsNullOrEmpty(stringDiskPath))
            {
                int intIndexOfEncryptedDataVHD = stringDiskPath.IndexOf(CdDvd.m_stringCdDvdEncryptedFileName);
                if (intIndexOfEncryptedDataVHD != -1)
                {
                    int intIndexAfterEncryptedDataVHD = intIndexOfEncryptedDataVHD + m_stringCdDvdEncryptedFileName.Length + 1;
                    // When nothing follows the name and its backslash, e.g.
                    // "E:\EncryptedData.VHD", the path is returned unchanged. Paths without the
                    // name are also returned unchanged.
                    if (intIndexAfterEncryptedDataVHD < stringDiskPath.Length)
                    {
                        stringDiskPath = stringDiskPath.Substring(intIndexAfterEncryptedDataVHD);
                    }
                }
            }

            return stringDiskPath;  
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static structTreeNodeTag GetStructTreeNodeTag(TreeNode TreeNode_in)
        {
            // Null when the node is null or its tag is missing or of another type, since `is`
            // returns false for null.
            structTreeNodeTag structTreeNodeTag_l = null;
            if (TreeNode_in != null)
            {
                if (TreeNode_in.Tag is structTreeNodeTag)
                {
                    structTreeNodeTag_l = (structTreeNodeTag)TreeNode_in.Tag;
                }
            }

            return structTreeNodeTag_l;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static bool IsMediaLoaded(TreeNode TreeNode_in)
        {
            // Reads the MediaLoaded property. bool.TryParse accepts "True" or "true", and anything
            // else, or a missing property, gives false.
            bool boolIsMediaLoaded = false;

            if (TreeNode_in != null)
            {
                structTreeNodeTag structTreeNodeTag_l = GetStructTreeNodeTag(TreeNode_in);
                if (structTreeNodeTag_l != null)
                {
                    string stringMediaLoaded = structTreeNodeTag_l.GetUniqueProperty(m_stringMediaLoadedKey);
                    if (!string.IsNullOrEmpty(stringMediaLoaded))
                    {
                        bool.TryParse(stringMediaLoaded, out boolIsMediaLoaded);
                    }
                }
            }

            return boolIsMediaLoaded;
        }

        /// <summary>
        /// This actually determines if media is formatted with a file system.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static bool IsMediaFormatted(TreeNode TreeNode_in)
        {
            // Reads the FileSystem property in its raw script form, so "FsiFileSystemUDF" counts
            // as formatted while "FsiFileSystemNone" does not.
            bool boolIsMediaFormated = false;

            if (TreeNode_in != null)
            {
                structTreeNodeTag structTreeNodeTag_l = GetStructTreeNodeTag(TreeNode_in);
                if (structTreeNodeTag_l != null)
                {
                    string stringFileSystem = structTreeNodeTag_l.GetUniqueProperty(CdDvd.FileSystems.m_stringFileSystemKey);
                    if (!string.IsNullOrEmpty(stringFileSystem))
                    {
                        boolIsMediaFormated = CdDvd.FileSystems.HasFileSystem(stringFileSystem, false);
                    }
                }
            }

            return boolIsMediaFormated;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static int GetFreeSpace(TreeNode TreeNode_in)
        {
            // Reads the SpaceFree property as an int. A value that is not an integer or is too
            // large for int, such as "4700000000", fails to parse and gives 0.
            int iFreeSpace = 0;

            if (TreeNode_in != null)
            {
                structTreeNodeTag structTreeNodeTag_l = GetStructTreeNodeTag(TreeNode_in);
                if (structTreeNodeTag_l != null)
                {
                    string stringFreeSpace = structTreeNodeTag_l.GetUniqueProperty(m_stringSpaceFreeKey);
                    if (!string.IsNullOrEmpty(stringFreeSpace))
                    {
                        int.TryParse(stringFreeSpace, out iFreeSpace);
                    }
                }
            }

            return iFreeSpace;
        }

        /// <summary>
        /// Determines whether the drive is a virtual disk, using the VID/PID string, the manufacturer
        /// or, failing those, whether the drive of the device ID is a fixed drive.
        /// </summary>
        /// <param name="stringDeviceId_in"></param>
        /// <param name="stringVidPid_in"></param>
        /// <param name="stringManufacturer_in"></param>
        /// <returns></returns>
        public static bool IsDriveAVirtualDisk(string stringDeviceId_in, string stringVidPid_in, string stringManufacturer_in)
        {
            // Tests are tried in order, and only the first non-empty input is used. A non-empty
            // VID/PID string decides alone, even when it does not match, so the manufacturer and
            // device ID are consulted only when every earlier input is empty.
            bool boolIsDriveAVirtualDisk = false;

            if (!string.IsNullOrEmpty(stringVidPid_in))
            {
                // The VID/PID text must contain this hardware-ID substring exactly, with case
                // counting.
                if (stringVidPid_in.IndexOf(@"SCSI\DISK&VEN_MSFT&PROD_VIRTUAL_DISK") != -1)
                {
                    boolIsDriveAVirtualDisk = true;
                }
            }
            else if (!string.IsNullOrEmpty(stringManufacturer_in))
            {
                // Case-sensitive substring test on the manufacturer name.
                if (stringManufacturer_in.IndexOf(@"Microsoft Virtual Disk") != -1)
                {
                    boolIsDriveAVirtualDisk = true;
                }
            }
            else if (!string.IsNullOrEmpty(stringDeviceId_in))
            {
                try
                {
                    // DriveInfo accepts forms such as "E", "E:" or "E:\" and throws on anything
                    // else. That exception is swallowed below, which leaves the result false. A
                    // fixed drive is counted as virtual.
                    DriveInfo driveInfo = new DriveInfo(stringDeviceId_in);
                    if (driveInfo.DriveType == DriveType.Fixed)
                    {
                        boolIsDriveAVirtualDisk = true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return boolIsDriveAVirtualDisk;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static bool IsMediaEncrypted(TreeNode TreeNode_in)
        {
            // Checks the disc root for EncryptedData.VHD. GetDriveLetter shows an error box when
            // the tag is not marked as CD/DVD.
            bool boolIsMediaEncrypted = false;

            if (TreeNode_in != null)
            {
                structTreeNodeTag structTreeNodeTag_l = GetStructTreeNodeTag(TreeNode_in);
                if (structTreeNodeTag_l != null)
                {
                    boolIsMediaEncrypted = CdDvd.DoesDriveHaveEncryptedDataFile(CdDvd.GetDriveLetter(structTreeNodeTag_l));
                }
            }

            return boolIsMediaEncrypted;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static bool IsMediaEncryptedDataUnlocked(TreeNode TreeNode_in)
        {
            // True when a mapping exists for this disc. Through the reverse lookup, a stale
            // drive-style entry is removed as a side effect.
            bool boolIsMediaEncryptedDataUnlocked = false;
            if (TreeNode_in != null)
            {
                structTreeNodeTag structTreeNodeTag_l = GetStructTreeNodeTag(TreeNode_in);
                if (structTreeNodeTag_l != null)
                {
                    // The tag's device ID is what gets compared with the CD drive stored in the
                    // mapping entries, so a match needs them to be the same string.
                    string stringCdDriveLetter = structTreeNodeTag_l.m_stringDeviceId;
                    if (!string.IsNullOrEmpty(stringCdDriveLetter))
                    {
                        boolIsMediaEncryptedDataUnlocked = (!string.IsNullOrEmpty(CdDvd.GetUnlockedEncryptedDataVhdAssociatedMountOrAccessPoint(stringCdDriveLetter)));
                    }
                }
            }
            return boolIsMediaEncryptedDataUnlocked;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public static bool IsMediaWriteProtected(TreeNode TreeNode_in)
        {
            // Reads the WriteProtected property; only "True" or "true" gives true.
            bool boolIsMediaWriteProtected = false;

            if (TreeNode_in != null)
            {
                structTreeNodeTag structTreeNodeTag_l = GetStructTreeNodeTag(TreeNode_in);
                if (structTreeNodeTag_l != null)
                {
                    string stringMediaWriteProtected = structTreeNodeTag_l.GetUniqueProperty(m_stringWriteProtected);
                    if (!string.IsNullOrEmpty(stringMediaWriteProtected))
                    {
                        bool.TryParse(stringMediaWriteProtected, out boolIsMediaWriteProtected);
                    }
                }
            }

            return boolIsMediaWriteProtected;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="boolIsMediaLoaded_out"></param>
        /// <param name="boolIsMediaFormated_out"></param>
        /// <param name="boolIsMediaEncrypted_out"></param>
        /// <param name="boolIsMediasEncryptedDataUnlocked_out"></param>
        /// <param name="boolIsMediasWriteProtected_out"></param>
        /// <param name="boolIsMediaMounted_out"></param>
        /// <param name="intFreeSpace_out"></param>
        public static void GetCdMediaProperties(
            TreeNode TreeNode_in,
            out bool boolIsMediaLoaded_out,
            out bool boolIsMediaFormated_out,
            out bool boolIsMediaEncrypted_out,
            out bool boolIsMediasEncryptedDataUnlocked_out,
            out bool boolIsMediasWriteProtected_out,
            out bool boolIsMediaMounted_out,
            out int intFreeSpace_out)
        {

            // All outputs start as false or zero, so a null node yields an unloaded, unformatted,
            // unencrypted disc.
            boolIsMediaLoaded_out = false;
            boolIsMediaFormated_out = false;
            boolIsMediaEncrypted_out = false;
            boolIsMediasEncryptedDataUnlocked_out = false;
            boolIsMediasWriteProtected_out = false;
            boolIsMediaMounted_out = false;

            intFreeSpace_out = 0;

            if (TreeNode_in != null)
            {
                // Each helper reads the node's tag separately. IsMediaEncrypted may show an error
                // box, and IsMediaEncryptedDataUnlocked may drop a stale mapping.
                boolIsMediaLoaded_out = CdDvd.IsMediaLoaded(TreeNode_in);
                boolIsMediaFormated_out = CdDvd.IsMediaFormatted(TreeNode_in);
                boolIsMediaEncrypted_out = CdDvd.IsMediaEncrypted(TreeNode_in);
                boolIsMediasEncryptedDataUnlocked_out = CdDvd.IsMediaEncryptedDataUnlocked(TreeNode_in);
                boolIsMediasWriteProtected_out = CdDvd.IsMediaWriteProtected(TreeNode_in);
                // Mounted means loaded and formatted. For example, a loaded blank disc, whose file
                // system is "MediaHeuristicallyBlank", is not mounted.
                boolIsMediaMounted_out = (boolIsMediaLoaded_out && boolIsMediaFormated_out);

                // Free space is whatever SpaceFree parses to as an int, or 0 on failure.
                intFreeSpace_out = CdDvd.GetFreeSpace(TreeNode_in);
            }
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <param name="treeView1_in"></param>
        /// <returns></returns>
        public static bool VerifyUnlockEncryptedCdInTreeView2(TreeNode TreeNode_in, TreeView treeView1_in)
        {
            // Makes sure an unlocked disc's EncryptedData.VHD node shows its mount point. It
            // either adds a copy of the matching root from the other tree or scrolls to the one
            // already there.
            bool boolVerifyUnlockEncryptedCdInTreeView2 = false;
            if (TreeNode_in != null)
            {
                if (TreeNode_in.Nodes.Count > 0)
                {
                    // Only the first child named EncryptedData.VHD is handled, because of the
                    // break at the end of the block.
                    foreach (TreeNode TreeNodeLevel3Cd in TreeNode_in.Nodes)
                    {
                        if (TreeNodeLevel3Cd.Text == CdDvd.m_stringCdDvdEncryptedFileName)
                        {
                            //Verify that the Cd we the user just clicked is the Cd being unlocked which we are working with.

                            string stringCdDriveLetter = CdDvd.GetDriveLetter(GetStructTreeNodeTag(TreeNode_in));
                            // Null when the disc has no mapping, in which case nothing in the tree
                            // changes.
                            string stringMountOrAccessPoint = CdDvd.GetUnlockedEncryptedDataVhdAssociatedMountOrAccessPoint(stringCdDriveLetter);

                            if (!string.IsNullOrEmpty(stringMountOrAccessPoint))
                            {
                                // An empty VHD node means the mount point has not been shown under
                                // this disc yet.
                                if (TreeNodeLevel3Cd.Nodes.Count == 0)
                                {
                                    if (treeView1_in != null)
                                    {
                                        // Search all tree views to see if this mountoraccesspoint already exists (user may have mounted the same
                                        //  encrpyted data Vhd twice and it mapped onto two Cds). 
                                        TreeNode[] TreeNodeArray = treeView1_in.Nodes.Cast<TreeNode>().Where(r => r.Text.IndexOf(stringMountOrAccessPoint) != -1).Select(r2 => r2).ToArray();

                                        // Only root nodes of the other tree whose text contains
                                        // the mount point are considered, and the first one found
                                        // is copied. With no match, nothing is added.
                                        if (TreeNodeArray.Length > 0)
                                        {
                                            // Clone the tree node.
                                            TreeNode NewTreeNodeMountOrAccessPoint = (TreeNode)TreeNodeArray[0].Clone();

                                            // set the information in it.
                                            SetTextAndTooltipForEncryptedDataTreeNode(ref NewTreeNodeMountOrAccessPoint, stringCdDriveLetter, stringMountOrAccessPoint);

                                            // Model the CD above in the tree view.
                                            TreeNodeLevel3Cd.Nodes.Add(NewTreeNodeMountOrAccessPoint);


                                            // Expands the new branch so the unlocked data is
                                            // visible straight away.
                                            TreeNodeLevel3Cd.Expand();
                                            NewTreeNodeMountOrAccessPoint.Expand();
                                        }
                                    }
                                }
                                else
                                {
                                    // The VHD node already has children, so the first one is
                                    // brought into view along with its first file or folder.
                                    TreeNode TreeNodeVhdMount = TreeNodeLevel3Cd.Nodes[0];
                                    if (TreeNodeVhdMount != null)
                                    {
                                        TreeNodeVhdMount.EnsureVisible();
                                        if (TreeNodeVhdMount.Nodes.Count > 0)
                                        {
                                            TreeNode TreeNodeFirstFileOrFolder = TreeNodeVhdMount.Nodes[0];
                                            if (TreeNodeFirstFileOrFolder != null)
                                            {
                                                TreeNodeFirstFileOrFolder.EnsureVisible();
                                            }
                                        }
                                    }
                                }
                            }

                            // Stops after the first EncryptedData.VHD child, whether or not
                            // anything changed.
                            break;
                        }
                    }
                }
            }

            return boolVerifyUnlockEncryptedCdInTreeView2;
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="structTreeNodeTag_in"></param>
        /// <returns></returns>
        public static string GetDriveLetter(structTreeNodeTag structTreeNodeTag_in)
        {
            // Returns the DriveLetter unique property, or null when it is missing. Error boxes are
            // shown for a null tag or a tag not marked as CD/DVD, so callers running in a loop can
            // produce repeated boxes.
            string stringDriveLetter = null;

            string stringCaption = "secRMM SafeCopy GetDriveLetter";
            if (structTreeNodeTag_in != null)
            {
                // The property is read only for CD/DVD tags; other drive kinds store no drive
                // letter here.
                if (structTreeNodeTag_in.m_boolIsCdDvd == true)
                {
                    stringDriveLetter = structTreeNodeTag_in.GetUniqueProperty(m_stringDriveLetterKey);
                }
                else
                {
                    MessageBox.Show("Error\nDrive is not a CD/DVD/Blu-Ray disc.", stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
            else
            {
                MessageBox.Show("Error\nstructTreeNodeTag_in = NULL.", stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }

            return stringDriveLetter;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns>Directory user utilities CD/DVD/Bluray directory or null.</returns>
        public static string GetUserCdDvdBlurayDirectory()
        {
            // Returns the UserUtils\CdDvdBluray path beside the program, always ending in a
            // backslash. Callers append file names directly.
            string stringGetUserCdDvdBlurayDirectory = null;

            // N.B. The following methods duplicate the following script code
            // \sn---\scripts\CD_DVD_BLURAY.ps1::Function::GetUserCdDvdBlurayDirectory (foldername)

            string stringGetUserUtilitiesDirectory = Program.GetDllFullPath() + "UserUtils\\";

            string stringCaption = "secRMM SafeCopy GetUserCdDvdBlurayDirectory";

            // When UserUtils itself is missing, an error box is shown and null is returned.
            if (!Directory.Exists(stringGetUserUtilitiesDirectory))
            {
                string stringErrorMessage = string.Format("Directory {0} not found.", stringGetUserUtilitiesDirectory);
                MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            else
            {
                // When only CdDvdBluray is missing, the box is shown but this path is still
                // returned, so callers' later file checks fail instead.
                stringGetUserCdDvdBlurayDirectory = stringGetUserUtilitiesDirectory + "CdDvdBluray\\";
                if (!Directory.Exists(stringGetUserCdDvdBlurayDirectory))
                {
                    string stringErrorMessage = string.Format("Directory {0} not found.", stringGetUserCdDvdBlurayDirectory);
                    MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }

            return stringGetUserCdDvdBlurayDirectory;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static string GetUserCdDvdBlurayOutputErrorDebugDirectory()
        {
            // Returns the OutputErrorDebugFiles folder inside CdDvdBluray, ending in a backslash,
            // or null when the utilities folders are unavailable.
            string stringGetUserCdDvdBlurayOutputErrorDebugDirectory = null;

            string stringGetUserCdDvdBlurayDirectory = GetUserCdDvdBlurayDirectory();
            if (!string.IsNullOrEmpty(stringGetUserCdDvdBlurayDirectory))
            {
                // Missing folders are reported but not created, and the path is still returned, so
                // later file lookups there simply find nothing.
                stringGetUserCdDvdBlurayOutputErrorDebugDirectory = stringGetUserCdDvdBlurayDirectory + "OutputErrorDebugFiles\\";
                if (!Directory.Exists(stringGetUserCdDvdBlurayOutputErrorDebugDirectory))
                {
                    string stringCaption = "secRMM SafeCopy GetUserCdDvdBlurayOutputErrorDebugDirectory";
                    string stringErrorMessage = string.Format("Directory {0} not found.", stringGetUserCdDvdBlurayOutputErrorDebugDirectory);
                    MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }

            return stringGetUserCdDvdBlurayOutputErrorDebugDirectory;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringDriveLetter_in"></param>
        /// <returns></returns>
        public static string GetUnlockEncryptedCdProgram(string stringDriveLetter_in)
        {
            // Returns the path of UnlockEncryptedCd.exe, preferring the disc copy and falling back
            // to the local utilities folder. Returns null when neither exists or when the drive
            // letter is empty.
            string stringGetUnlockEncryptedCdProgram = null;

            if (!string.IsNullOrEmpty(stringDriveLetter_in))
            {
                // Check for UnlockEncryptedCd.exe in the CD first.
                string stringUnlockEncryptedCdProgram = string.Format("{0}\\{1}", stringDriveLetter_in, m_stringUnlockEncryptedCdProgramName);
                // Example: drive "E:" gives "E:\UnlockEncryptedCd.exe" on the disc itself.
                if (!File.Exists(stringUnlockEncryptedCdProgram))
                {
                    // If it doesn't exist on the CD go to the local disk.

                    // For convenience path is ..\sn---\UserUtils\CdDvdBluray\UnlockEncryptedCd.exe

                    string stringGetUserCdDvdBlurayDirectory = GetUserCdDvdBlurayDirectory();
                    if (!string.IsNullOrEmpty(stringGetUserCdDvdBlurayDirectory))
                    {
                        // The local fallback path is the CdDvdBluray folder plus the program name;
                        // a box is shown when it is missing too.
                        string stringFullUnlockEncryptedCdProgram = stringGetUserCdDvdBlurayDirectory + m_stringUnlockEncryptedCdProgramName;

                        if (File.Exists(stringFullUnlockEncryptedCdProgram))
                        {
                            stringGetUnlockEncryptedCdProgram = stringFullUnlockEncryptedCdProgram;
                        }
                        else
                        {
                            string stringCaption = "secRMM SafeCopy GetUnlockEncryptedCdProgram";
                            string stringErrorMessage = string.Format("Program {0} not found.", stringFullUnlockEncryptedCdProgram);
                            MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        }
                    }
                }
                else
                {
                    //String program exists on the CD.
                    stringGetUnlockEncryptedCdProgram = stringUnlockEncryptedCdProgram;
                }
            }

            return stringGetUnlockEncryptedCdProgram;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="stringDriveLetter_in"></param>
        /// <returns></returns>
        public static string GetUnmountCdProgram(string stringDriveLetter_in)
        {
            // Same lookup as for the unlock program, but for UnmountCd.exe: first the disc, then
            // the local utilities folder, otherwise null.
            string stringGetUnmountCdProgram = null;

            if (!string.IsNullOrEmpty(stringDriveLetter_in))
            {
                // Check for UnmountCd.exe in the CD first.
                string stringUnmountCdProgram = string.Format("{0}\\{1}", stringDriveLetter_in, m_stringUnmountCdProgramName);
                // Example: drive "E:" tests "E:\UnmountCd.exe" before falling back to the local
                // copy.
                if (!File.Exists(stringUnmountCdProgram))
                {
                    // If it doesn't exist on the CD go to the local disk.

                    // For convenience path is ..\sn---\UserUtils\CdDvdBluray\UnmountCd.exe

                    string stringGetUserCdDvdBlurayDirectory = GetUserCdDvdBlurayDirectory();
                    if (!string.IsNullOrEmpty(stringGetUserCdDvdBlurayDirectory))
                    {
                        string stringFullUnmountCdProgram = stringGetUserCdDvdBlurayDirectory + m_stringUnmountCdProgramName;

                        if (File.Exists(stringFullUnmountCdProgram))
                        {
                            stringGetUnmountCdProgram = stringFullUnmountCdProgram;
                        }
                        else
                        {
                            string stringCaption = "secRMM SafeCopy GetUnmountCdProgram";
                            string stringErrorMessage = string.Format("Program {0} not found.", stringFullUnmountCdProgram);
                            MessageBox.Show("Error" + "\n" + stringErrorMessage, stringCaption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        }
                    }
                }
                else
                {
                    //String program exists on the CD.
                    stringGetUnmountCdProgram = stringUnmountCdProgram;
                }
            }

            return stringGetUnmountCdProgram;
        }
    }
}
