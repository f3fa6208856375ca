/*
 * Declares a dual COM interface that lists launch dates for one trigger id or for all triggers,
 * within a start–end period and a MaxTimeout bound, as untyped ArrayLists.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using AutoMate.Constructs.v11;

namespace AutoMate.Triggers.Runtime
{
    [ComVisible(true)]
    [Guid("81EB14BE-D52B-4FBC-BE5E-4646F6905A4B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILaunchDateReporter
    {
        ArrayList GetFutureLaunchDates(string triggerId, DateTime StartPeriod, DateTime EndPeriod, DateTime MaxTimeout);
        ArrayList GetAllFutureLaunchDates(DateTime StartPeriod, DateTime EndPeriod, DateTime MaxTimeout, bool includeDisabled);
    }
}
