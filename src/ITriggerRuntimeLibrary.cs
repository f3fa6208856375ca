/*
 * Declares the dual COM interface of a trigger runtime library: configuration path, license ids,
 * lifecycle, chain creation, aggregation of all chain entries, and AML–construct conversion.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using AutoMate.Constructs.v11;

namespace AutoMate.Triggers.Runtime
{
    [ComVisible(true)]
    [Guid("3B0E9B8C-E3F9-4766-B44C-AC3A801B52FE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITriggerRuntimeLibrary
    {
        string ConfigurationPath { get; set; }
        ArrayList TriggerLicenseIds { get; }

        void SetActiveTriggerLicenseIds(string triggerLicenseIds);
        void Initialize();
        void Dispose();

        /// <summary>
        /// TriggerRuntimeLibrary maps true to EventMonitor-hosted chains and false to
        /// Service-hosted chains.
        /// </summary>
        ArrayList InstantiateChains(bool isInteractive);
        IInstanceChain InstantiateChain(string amlId);
        ArrayList GetAllInstanceAml();
        ArrayList GetAllInstanceConstructs();

        TriggerConstruct AmlToConstruct(string aml);
        string ConstructToAml(TriggerConstruct construct);
    }
}
