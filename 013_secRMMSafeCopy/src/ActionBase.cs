/*
 * Collects the files and directories an action will work on as a list of ActionObject entries,
 * each tied to a TreeNode and a tree depth, and offers shared helpers to derived actions. AddFile
 * and AddDirectory append entries in call order, and ContainsDirectory scans them by name.
 * GetWPDObjectProperty resolves a target through the Form1's m_secRMMWPD object before reading one
 * property. Derived classes record the current stage of m_enumCopyPhase through SetPhase, which
 * only stores the value.
 */
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    public abstract class ActionBase
    {

        // Fields

        protected Form1 m_Form1;
        /// <summary>
        /// Holds boxed ActionObject values in insertion order. The constructor's estimated size
        /// only sets the initial capacity, so more entries can still be added.
        /// </summary>
        protected System.Collections.ArrayList m_ArrayListOfActionObjects;
        protected m_enumCopyPhase m_CopyPhase;


        // Constructors and Finalizers

        public ActionBase(int intEstimatedSize_in, Form1 Form1_in)
        {
            m_ArrayListOfActionObjects = new System.Collections.ArrayList(intEstimatedSize_in);
            m_Form1 = Form1_in;
        }



        // Properties

        public System.Collections.ArrayList ArrayListOfActionObjects
        {
            get
            {
                return m_ArrayListOfActionObjects;
            }
        }



        // Methods

        public void AddFile(string stringFileName_in, int intTreeLevel_in, bool boolIsWPD_in,
                            TreeNode TreeNode_in)
        {
            // Files are stored with boolIsAFile true and boolIsAnEmptyDirectory false, so
            // ContainsDirectory never matches them.
            m_ArrayListOfActionObjects.Add(new ActionObject(stringFileName_in, boolIsWPD_in, true, false,
                                                            intTreeLevel_in, TreeNode_in, m_Form1));
        }

        public void AddDirectory(string stringDirectoryName_in, bool boolIsAnEmptyDirectory_in,
                                 int intTreeLevel_in, bool boolIsWPD_in, TreeNode TreeNode_in)
        {
            m_ArrayListOfActionObjects.Add(new ActionObject(stringDirectoryName_in, boolIsWPD_in, false,
                                                            boolIsAnEmptyDirectory_in, intTreeLevel_in,
                                                            TreeNode_in, m_Form1));
        }

        protected void SetPhase(m_enumCopyPhase CopyPhase_in)
        {
            m_CopyPhase = CopyPhase_in;
        }

        /// <summary>
        /// Compares names with exact, case-sensitive string equality. For a copy, an entry marked
        /// as an empty directory does not count. For example, if the only entry for "D" is marked
        /// empty, ContainsDirectory("D", true) returns false, while ContainsDirectory("D", false)
        /// returns true. The scan stops at the first qualifying match, and a list with no
        /// directories returns false.
        /// </summary>
        public bool ContainsDirectory(string stringDirectoryName_in, bool boolIsActionCopy_in)
        {
            bool boolReturn = false;
            foreach (ActionObject ActionObjectInstance in m_ArrayListOfActionObjects)
            {
                if (!ActionObjectInstance.boolIsAFile)
                {
                    if (ActionObjectInstance.stringObjectName == stringDirectoryName_in)
                    {
                        if (boolIsActionCopy_in)
                        {
                            if (!ActionObjectInstance.boolIsAnEmptyDirectory)
                            {
                                // Most common case:
                                boolReturn = true;
                                break;
                            }
                        }
                        else
                        {
                            boolReturn = true;
                            break;
                        }
                    }
                }
            }
            return boolReturn;
        }

        public string GetWPDObjectProperty(string stringTarget_in, string stringProperty_in)
        {
            string stringReturn = null;
            string stringDeviceIdReturn;
            string stringObjectIdentifier;
            // The out values are used only when the lookup reports success. Otherwise the method
            // returns null without querying any property.
            if (m_Form1.m_secRMMWPD.GetDeviceIdAndStoragePath(stringTarget_in, out stringDeviceIdReturn,
                                                              out stringObjectIdentifier))
            {
                stringReturn = m_Form1.m_secRMMWPD.GetWPDProperty(stringDeviceIdReturn, stringObjectIdentifier,
                                                                  stringProperty_in);
            }
            return stringReturn;
        }



        // Nested structs

        public struct ActionObject
        {

            // Fields

            public string stringObjectName;
            /// <summary>
            /// The constructor leaves this null and nothing in this class sets it.
            /// </summary>
            public string stringTargetObjectName;
            public bool boolIsWPD;
            public bool boolIsAFile;
            public bool boolIsAnEmptyDirectory; 
            public bool boolActionResult;
            public int intTreeLevel;
            public TreeNode m_TreeNode;

            /// <summary>
            /// Starts as null with index 0 for every new entry.
            /// </summary>
            public string[] m_stringArrayOfDirectoryObjects;
            public int m_intArrayOfDirectoryObjectsIndex;

            public bool boolValidObject;
            public bool boolSecurityCheckPassed;
            public string stringSecurityCheckError;

            private Form1 m_Form1;

            // Constructors and Finalizers

            public ActionObject(string stringObjectName_in, bool boolIsWPD_in, bool boolIsAFile_in,
                                bool boolIsAnEmptyDirectory_in, int intTreeLevel_in,
                                TreeNode TreeNode_in, Form1 Form1_in)
            {
                this.stringObjectName = stringObjectName_in;
                this.stringTargetObjectName = null;
                this.boolIsWPD = boolIsWPD_in;
                this.boolIsAFile = boolIsAFile_in;
                this.boolIsAnEmptyDirectory = boolIsAnEmptyDirectory_in;
                this.boolActionResult = false;
                this.intTreeLevel = intTreeLevel_in;
                this.m_TreeNode = TreeNode_in;

                this.m_stringArrayOfDirectoryObjects = null;
                this.m_intArrayOfDirectoryObjectsIndex = 0;

                // Every new entry starts as valid and as having passed the security check, with no
                // error text. A failed check has to clear these fields explicitly.
                this.boolValidObject = true;
                this.boolSecurityCheckPassed = true;
                this.stringSecurityCheckError = null;

                this.m_Form1 = Form1_in;
            }



            // Methods

            public void SetActionResult(bool boolActionResult_in)
            {
                this.boolActionResult = boolActionResult_in;
            }

        }

        /// <summary>
        /// VALIDATION is the first value and therefore the enum's zero value. It is the phase
        /// m_CopyPhase holds until SetPhase is called.
        /// </summary>
        protected enum m_enumCopyPhase
        {
            VALIDATION,
            SECURITYCHECK,
            PROCESS,
            REPORT
        };





    }

}
