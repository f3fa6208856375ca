/*
 * Declares a dual COM interface for reading a keyed result set as keys, values, key-value pairs or
 * single lookups by string key.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace AutoMate.Triggers.Runtime
{
    [ComVisible(true)]
    [Guid("0651DD09-5BE7-4A9B-8EAB-9414EE7FA1A4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITriggerResults
    {
        ArrayList GetAllKeys();
        ArrayList GetAllValues();
        object GetValue(string key);
        ArrayList GetKeyValuePairs();
    }
}
