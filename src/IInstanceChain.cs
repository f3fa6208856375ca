/*
 * Declares a dual COM interface, callable both early-bound and through IDispatch, for a set of
 * trigger entries addressed by string id and supplied either as AML strings or as TriggerConstruct
 * objects.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using AutoMate.Constructs.v11;

namespace AutoMate.Triggers.Runtime
{
    [ComVisible(true)]
    [Guid("BEFA8462-B166-4725-9868-F091E1578A3E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IInstanceChain
    {
        void Initialize();
        void Dispose();

        string Name { get; }
        bool IsEnabled { get; set; }
        ITriggerRuntimeCallback Callback { get; set; }
        bool HostIsPremiumVersion { get; set; }

        /// <summary>
        /// Add, update and details members come in pairs: one takes an AML string and the other a
        /// TriggerConstruct.
        /// </summary>
        bool AddAml(string aml);
        bool AddConstruct(TriggerConstruct construct);
        bool UpdateAml(string aml);
        bool UpdateConstruct(TriggerConstruct aml);
        string GetDetailsAml(string aml);
        string GetDetailsConstruct(TriggerConstruct construct);
        bool Remove(string triggerId);
        bool Enable(string triggerId, bool isEnabled);
        bool Contains(string triggerId);
        int GetSupportedConstructId();
        string GetSupportedAmlId();
        bool IsAmlIdSupported(string amlId);
        bool IsConstructIdSupported(int constructType);

        TriggerConstruct GetConstruct(string triggerId);
        string GetAml(string triggerId);
        /// <summary>
        /// These lists are untyped ArrayLists, so the interface does not fix the element type.
        /// </summary>
        ArrayList GetAllConstructs();
        ArrayList GetAllAml();
        /// <summary>
        /// The verdict comes back as the return value and any results through the out parameter.
        /// </summary>
        EvaluationResult Evaluate(TriggerConstruct construct, out ITriggerResults firingParams);
        void TaskServicePreferencesChanged();
    }
}
