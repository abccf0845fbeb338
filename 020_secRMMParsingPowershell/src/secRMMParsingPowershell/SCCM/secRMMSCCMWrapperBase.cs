/*
 * Reads a value two property levels deep from a raw late-bound object using
 * DispatchUtility.Invoke. It takes the Value of the property named by the first argument, then the
 * Value of the property named by the second argument on that result. Subclasses set
 * m_objectMessageRaw in their constructors before any call.
 */
using System;
using TestDispatchUtility;

namespace secRMMParsingPowershell.SCCM
{
    class secRMMSCCMWrapperBase
    {
        protected object GetValueBase(String stringLevelOneValue_in, String stringLevelTwoValue_in)
        {
            object propertiesMessage;
            object valueLevelOne;
            object propertiesLevelOne;
            object objectValue;

            propertiesMessage = DispatchUtility.Invoke(m_objectMessageRaw, "Properties_", null);
            valueLevelOne = DispatchUtility.Invoke(DispatchUtility.Invoke(propertiesMessage, "Item", new Object[] {stringLevelOneValue_in, 0 }), "Value", null);
            propertiesLevelOne = DispatchUtility.Invoke(valueLevelOne, "Properties_", null);
            objectValue = DispatchUtility.Invoke(DispatchUtility.Invoke(propertiesLevelOne, "Item", new Object[] { stringLevelTwoValue_in, 0 }), "Value", null);

           return (objectValue);
        }

        protected object m_objectMessageRaw;
    }
}
