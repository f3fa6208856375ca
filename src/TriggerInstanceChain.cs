/*
 * Manages the instances of one trigger type and relays their events to a host. The constructor
 * reads TriggerRuntimeAttribute from the concrete subclass to create the Trigger, learn the
 * instance type and set the poll interval. Add, Update and Remove build instances from binders,
 * initialize them and keep them in a list and an id map guarded by _InstancesLock. Toggling
 * IsEnabled switches the instances off and back on as a group and starts or stops a one-shot
 * polling timer that reschedules itself after each tick. Instance errors, logs, updates and
 * firings are re-raised as chain events and, when a Callback is set, turned into markup for it.
 */
using AutoMate.Constructs.v11;
using AutoMate.Resources.Triggers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Timers;

namespace AutoMate.Triggers.Runtime
{
	public abstract class TriggerInstanceChain : IInstanceChain, IDisposable
	{
		/// <summary>
		/// Action run on each instance by ForEachInstance; any exception it throws is swallowed
		/// there.
		/// </summary>
		protected delegate void TriggerLoopingHandler(TriggerInstance instance);

		/// <summary>
		/// Error codes this class raises through TriggerError; the unexpected-error code equals
		/// TriggerException.GenericErrorCode.
		/// </summary>
		private const int AMTRIGGER_ERROR_UNEXPECTED = 5001;
		private const int AMTRIGGER_NOTUNIQUEID = 5101;
		private const int AMTRIGGER_MISSINGID = 5102;
		private const int AMTRIGGER_UNRECOGNIZED = 5103;
		private const int AMTRIGGER_INVALIDLICENSE = 5104;

		private string _Name;
		private ITriggerRuntimeCallback _Callback;
		private bool _IsEnabled;
		/// <summary>
		/// Ids of instances to switch on at the next chain enable. The list is filled when the
		/// chain is disabled, or when an instance is added or enabled while the chain is off, and
		/// it is cleared after enabling.
		/// </summary>
		private List<string> _PreviouslyEnabledTriggers;

		private TriggerRuntimeLibrary _RuntimeLibrary;

		/// <summary>
		/// One-shot timer created by ResetPolling and restarted by PollTimer_Elapsed; it is null
		/// whenever the chain is disabled or does not poll, and all access goes through _TimerLock.
		/// </summary>
		protected Timer _PollingTimer;
		/// <summary>
		/// Zero means the chain does not poll; only a positive PollIntervalMs on the attribute
		/// changes it.
		/// </summary>
		protected TimeSpan _PollInterval;

		/// <summary>
		/// Each event starts with an empty handler, so raising it needs no null check even when
		/// nothing has subscribed.
		/// </summary>
		public event TriggerFiredHandler TriggerFired = (e, a) => { };
		public event TriggerErrorHandler TriggerError = (e, a) => { };
		public event TriggerUpdateHandler TriggerUpdate = (e, a) => { };
		public event TriggerLoggingHandler TriggerLogging = (e, a) => { };

		protected event InstanceListInitializedHandler Initialized = (e, a) => { };
		protected event InstanceListEnabledHandler Enabled = (e, a) => { };
		protected event InstanceListDisabledHandler Disabled = (e, a) => { };

		protected event PreparePollHandler PreparePoll = (e, a) => { };

		/// <summary>
		/// Serializes access to _PollingTimer between enabling or disabling and the timer callback,
		/// which runs on a pool thread.
		/// </summary>
		protected readonly object _TimerLock = new object();

		/// <summary>
		/// Guards Instances and InstanceMap. Monitor locks are reentrant, so a method already
		/// holding this lock can call another that takes it again.
		/// </summary>
		private object _InstancesLock = new object();

		public string Name
		{
			get { return _Name; }
		}

		public ITriggerRuntimeCallback Callback
		{
			get
			{
				return _Callback;
			}
			// Setting null releases the old callback's COM reference, when it is a COM object,
			// before dropping it.
			set
			{
				if (value == null && _Callback != null && Marshal.IsComObject(_Callback))
					Marshal.ReleaseComObject(_Callback);
				_Callback = value;
			}
		}

		public bool IsEnabled
		{
			get
			{
				return _IsEnabled;
			}
			// Errors from switching are not thrown to the caller; they go to the callback with
			// empty markup and code 0, or are lost when no callback is set.
			set
			{
				try
				{
					ToggleStatus(value);
				}
				catch (Exception e)
				{
					// Catch all
					if (_Callback != null)
						_Callback.TriggerErrorEvent("", 0, e.Message);
				}
			}
		}

		public bool HostIsPremiumVersion
		{
			get;
			set;
		}

		public TriggerInstanceChain()
		{
			// Adds these TLS versions to the process-wide protocol set without removing any
			// already enabled, which affects every ServicePointManager connection in the process.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

			_PreviouslyEnabledTriggers = new List<string>();
			_Name = null;
			_RuntimeLibrary = null;
			HostIsPremiumVersion = true;
			Trigger = null;
			InstanceType = null;
            InstanceMap = new Dictionary<string, TriggerInstance>();
            Instances = new List<TriggerInstance>();

			_PollingTimer = null;
			_PollInterval = TimeSpan.Zero;

			// Only an attribute on the concrete type counts, since inherit is false. If it is
			// missing, has no RuntimeInstance, or Executes is not a Trigger subclass with a
			// TriggerAttribute, then Name, Trigger and InstanceType stay null and polling stays
			// off.
			TriggerRuntimeAttribute runtimeAttribute = GetType().GetCustomAttributes(typeof(TriggerRuntimeAttribute), false).FirstOrDefault() as TriggerRuntimeAttribute;
			if (runtimeAttribute != null && runtimeAttribute.RuntimeInstance != null)
			{
				// setup Trigger instance
				Type triggerType = runtimeAttribute.Executes;
				if (triggerType.IsSubclassOf(typeof(Trigger)))
				{
					TriggerAttribute triggerAttribute = triggerType.GetCustomAttributes(typeof(TriggerAttribute), false).FirstOrDefault() as TriggerAttribute;
					if (triggerAttribute != null)
					{
						_Name = triggerAttribute.Id;

						// For example, 30000 gives a 30 second interval; zero or a negative value
						// keeps IsPolling false.
						if (runtimeAttribute.PollIntervalMs > 0)
							_PollInterval = TimeSpan.FromMilliseconds(runtimeAttribute.PollIntervalMs);

						// Executes must have a public parameterless constructor for this call.
						Trigger = (Trigger)Activator.CreateInstance(triggerType);
						InstanceType = runtimeAttribute.RuntimeInstance;
					}
				}
			}
		}

		internal void SetRuntimeLibrary(TriggerRuntimeLibrary library)
		{
			_RuntimeLibrary = library;
		}

		public bool IsPolling
		{
			get { return _PollInterval != TimeSpan.Zero; }
		}

		public TriggerRuntimeLibrary RuntimeLibrary
		{
			get { return _RuntimeLibrary; }
		}

		protected Type InstanceType
		{
			get;
			private set;
		}

		public Trigger Trigger
		{
			get;
			private set;
		}

		/// <summary>
		/// Brings the timer in line with _IsEnabled: it creates and starts one when the chain is
		/// enabled and none exists, and disposes it when the chain is disabled. Chains that do not
		/// poll return at once.
		/// </summary>
		private void ResetPolling()
		{
			if (_PollInterval == TimeSpan.Zero)
				return;

			if (_IsEnabled)
			{
				// AutoReset false makes each start fire exactly once; PollTimer_Elapsed restarts
				// the timer after polling, so ticks never overlap.
				Timer timer = new Timer()
				{
					Interval = _PollInterval.TotalMilliseconds,
					AutoReset = false,
					Enabled = false
				};

				timer.Elapsed += PollTimer_Elapsed;

				// If a timer already exists, the new one is never started and the running one is
				// kept.
				lock (_TimerLock)
				{
					if (_PollingTimer == null)
					{
						_PollingTimer = timer;
						_PollingTimer.Start();
					}
				}
			}
			else
			{
				lock (_TimerLock)
				{
					if (_PollingTimer != null)
					{
						_PollingTimer.Dispose();
						_PollingTimer = null;
					}
				}
			}
		}

		/// <summary>
		/// Runs one poll tick. PreparePoll handlers may cancel it; otherwise every enabled instance
		/// is polled. The timer is then restarted for the rest of the interval.
		/// </summary>
		private void PollTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			bool send = false;
			PreparePollEventArgs args = new PreparePollEventArgs()
			{
				Cancel = false
			};

			// An exception from a PreparePoll handler skips this tick's polling but not the
			// rescheduling below.
			try
			{
				PreparePoll(this, args);
				send = true;
			}
			catch
			{
			}

			if (send && !args.Cancel)
			{
				ForEachInstance(instance =>
				{
					instance.RaisePoll();
				});
			}

			// Subtracts the time spent since the tick from the interval, keeping a steady rate.
			// With a 60000 ms interval and polling that took 2500 ms, the next wait is 57500 ms.
			// Polling that runs longer than the interval gives a negative value, which is raised
			// to 1 ms below.
			double ms = (_PollInterval - (DateTime.Now - e.SignalTime)).TotalMilliseconds;

			if (ms < 1.0)
				ms = 1.0;

			lock (_TimerLock)
			{
				// Disabling sets the timer to null under this lock, so a tick that finishes after
				// a disable does not restart it.
				if (_PollingTimer != null)
				{
					_PollingTimer.Interval = ms;
					_PollingTimer.Start();
				}
			}
		}

		/// <summary>
		/// Disabling records which instances were on and turns them off; enabling turns exactly
		/// those back on, so instances that were already off stay off. Example: with A on and B
		/// off, disabling records [A], and enabling restores A only.
		/// </summary>
		private void ToggleStatus(bool enable)
		{
			if (_IsEnabled == enable)
				return;

			if (enable == false)
			{
                _PreviouslyEnabledTriggers.Clear();

                lock (_InstancesLock)
                {
                    foreach (TriggerInstance instance in Instances)
                    {
                        if (instance.IsEnabled == true)
                        {
                            _PreviouslyEnabledTriggers.Add(instance.Id);
                            instance.IsEnabled = false;
                        }
                    }
                }

				// The list events fire before _IsEnabled changes, so handlers still see the old
				// state.
				Disabled(this, new InstanceListDisabledEventArgs());
			}
			else
			{
				lock (_InstancesLock)
				{
					foreach (TriggerInstance instance in Instances)
					{
						if (_PreviouslyEnabledTriggers.Contains(instance.Id))
							instance.IsEnabled = true;
					}
				}

				Enabled(this, new InstanceListEnabledEventArgs());

				_PreviouslyEnabledTriggers.Clear();
			}

			_IsEnabled = enable;
			// Polling is reset last, after the flag matches the new state, so the timer starts or
			// stops accordingly.
			ResetPolling();
		}

		/// <summary>
		/// Exact, case-sensitive lookup by id; null when absent.
		/// </summary>
		protected TriggerInstance GetInstance(string triggerId)
		{
            lock (_InstancesLock)
            {
                if (InstanceMap.ContainsKey(triggerId) == false)
                    return null;

                return InstanceMap[triggerId];
            }
		}

		protected void ForEachInstance(TriggerLoopingHandler action)
		{
			ForEachInstance(action, false);
		}

        /// <summary>
        /// With includeDisabled false, this does nothing while the chain is disabled and skips
        /// disabled instances. An exception from the action for one instance is swallowed, so the
        /// remaining instances still run.
        /// </summary>
        protected void ForEachInstance(TriggerLoopingHandler action, bool includeDisabled)
		{
            if (!_IsEnabled && !includeDisabled)
                return;

            lock (_InstancesLock)
            {
                foreach (TriggerInstance instance in Instances)
                {
                    if (!instance.IsEnabled && !includeDisabled)
                        continue;

                    try
                    {
                        action(instance);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// True when func holds for any instance in the same selection ForEachInstance uses. It is
        /// false with no instances, or when the chain is disabled and includeDisabled is false.
        /// Exceptions from func are not caught here.
        /// </summary>
        protected bool AnyInstance(Func<TriggerInstance, bool> func, bool includeDisabled)
        {
            bool status = false;

            if (_IsEnabled || includeDisabled)
            {
                lock (_InstancesLock)
                {
                    status = Instances.Where(instance => (instance.IsEnabled || includeDisabled)).Any(func);
                }
            }
            
            return status;
        }

        /// <summary>
        /// Both collections hold the same instances: the map for lookups by id, the list for
        /// ordered iteration.
        /// </summary>
        private Dictionary<string, TriggerInstance> InstanceMap { get; set; }
        private List<TriggerInstance> Instances { get; set; }
        /// <summary>
        /// Adds the instance to both collections. If the chain is enabled, the instance takes its
        /// binder's enabled state now; if not, a binder-enabled instance is queued for the next
        /// chain enable. InstanceMap.Add throws on a duplicate id, which Add checks beforehand.
        /// </summary>
        private TriggerInstance AttachInstance(TriggerInstance instance)
		{
            lock (_InstancesLock)
            {
                InstanceMap.Add(instance.Id, instance);
                Instances.Add(instance); 

                if (IsEnabled)
                {
                    instance.IsEnabled = instance.Binder.IsEnabled;
                }
                else if (instance.Binder.IsEnabled)
                {
                    _PreviouslyEnabledTriggers.Add(instance.Id);
                }
            }

            return instance;
		}

		/// <summary>
		/// Disables, removes, disposes and unhooks the first matching instance; returns it, or null
		/// when nothing matches.
		/// </summary>
		private TriggerInstance DetachInstance(string id)
		{
			TriggerInstance instance = null;
            int index = -1;

            lock (_InstancesLock)
            {
                // Matches ids ignoring case; the map entry is removed under the instance's own id.
                index = Instances.FindIndex(trigger => String.Equals(trigger.Id, id, StringComparison.InvariantCultureIgnoreCase));

                if (index >= 0)
                {
                    instance = Instances[index];
                    instance.IsEnabled = false;

                    Instances.RemoveAt(index);
                    InstanceMap.Remove(instance.Id);

                    instance.Dispose();
                    DetachEvents(instance);
                }
            }

			return instance;
		}

		/// <summary>
		/// Routes the instance's four events to the handlers below. DetachEvents removes the same
		/// four, so a discarded instance no longer reaches the chain.
		/// </summary>
		private void AttachEvents(TriggerInstance instance)
		{
			instance.TriggerError += instance_TriggerError;
			instance.TriggerFired += instance_TriggerFired;
			instance.TriggerUpdate += instance_TriggerUpdate;
			instance.TriggerLogging += instance_WriteToLog;
		}

		private void DetachEvents(TriggerInstance instance)
		{
			instance.TriggerError -= instance_TriggerError;
			instance.TriggerFired -= instance_TriggerFired;
			instance.TriggerUpdate -= instance_TriggerUpdate;
			instance.TriggerLogging -= instance_WriteToLog;
		}

		/// <summary>
		/// Raises only the chain's TriggerError event; unlike instance_TriggerError, it does not
		/// call Callback.
		/// </summary>
		protected void RaiseTriggerError(IBinder binder, int errorCode, string errorMessage)
		{
			TriggerError(this, new TriggerErrorEventArgs()
			{
				Binder = binder,
				ErrorCode = errorCode,
				ErrorMessage = errorMessage
			});
		}

		/// <summary>
		/// Returns null when the constructor found no runtime attribute; otherwise a new
		/// InstanceType object built with its parameterless constructor. The binder is not used
		/// here, because RaiseInitialize hands it to the instance.
		/// </summary>
		protected virtual TriggerInstance CreateInstance(IBinder binder)
		{
			if (InstanceType == null)
				return null;
			return (TriggerInstance)Activator.CreateInstance(InstanceType);
		}

		protected bool HasInstances
		{
			get { return Instances.Count > 0; }
		}

		protected AmlTagline ConvertToAmlTagline(IBinder binder)
		{
			return RuntimeLibrary.CreateAndInitializeTagline(binder);
		}

		/// <summary>
		/// Null when the library returns no tagline.
		/// </summary>
		protected string ConvertToAml(IBinder binder)
		{
			AmlTagline tagline = RuntimeLibrary.CreateAndInitializeTagline(binder);
			return tagline != null ? tagline.GetMarkup() : null;
		}

		/// <summary>
		/// Forwards the log to chain subscribers first, then to the callback as markup with the
		/// message and level.
		/// </summary>
		private void instance_WriteToLog(Object sender, TriggerLoggingEventArgs args)
		{
			TriggerLogging(sender, args);

			if (Callback != null)
				Callback.WriteToLogEvent(ConvertToAml(args.Binder), args.Message, args.LogLevel);
		}

		private void instance_TriggerUpdate(Object sender, TriggerUpdateEventArgs args)
		{
			TriggerUpdate(sender, args);

			if (Callback != null)
				Callback.TriggerUpdateEvent(ConvertToAml(args.Binder));
		}

		/// <summary>
		/// The license is checked on every firing. When it is invalid, the firing becomes a license
		/// error and neither TriggerFired nor the callback sees it.
		/// </summary>
		private void instance_TriggerFired(Object sender, TriggerFiredEventArgs args)
		{
			if (!IsValidLicense())
			{
				RaiseTriggerError(args.Binder, TriggerInstanceChain.AMTRIGGER_INVALIDLICENSE, R.ErrorInvalidTriggerLicense);
			}
			else
			{
				TriggerFired(sender, args);

				TriggerInstance instance = sender as TriggerInstance;
				// Immediate-mode instances, such as those Evaluate creates, reach chain
				// subscribers but not the callback.
				if (instance != null && !instance.IsInImmediateMode)
				{
					if (Callback != null)
					{
						TriggerResults results = new TriggerResults(System.DateTimeOffset.Now, ConvertToAmlTagline(args.Binder));
						// A detail whose key matches a standard key ignoring case, such as "aml",
						// is dropped, because TriggerResults.Add keeps the first value.
						foreach (KeyValuePair<string, object> detail in args.Details)
							results.Add(detail.Key, detail.Value);
						Callback.TriggerFiredEvent(ConvertToAml(args.Binder), results);
					}
				}
			}
		}

		private void instance_TriggerError(Object sender, TriggerErrorEventArgs args)
		{
			TriggerError(sender, args);

			if (Callback != null)
				Callback.TriggerErrorEvent(ConvertToAml(args.Binder), args.ErrorCode, args.ErrorMessage);
		}

		/// <summary>
		/// Parses the markup into a binder through the runtime library, so SetRuntimeLibrary must
		/// have been called first.
		/// </summary>
		public bool AddAml(string aml)
		{
			return Add(RuntimeLibrary.CreateAndInitializeBinder(aml));
		}

		public bool AddConstruct(TriggerConstruct construct)
		{
			return Add(RuntimeLibrary.CreateAndInitializeBinder(construct));
		}

		/// <summary>
		/// Checks run in order: null binder (false, no event), missing id, license, then duplicate
		/// id in the map. Returns true only when the instance initialized and was attached; every
		/// refusal except a null binder raises TriggerError.
		/// </summary>
		public bool Add(IBinder binder)
		{
            if (binder == null)
                return false;
			
			if (binder.InstanceId == null)
			{
				RaiseTriggerError(binder, TriggerInstanceChain.AMTRIGGER_MISSINGID, R.ErrorMissingTriggerId);
				return false;
			}

			// add license checking
			if (!IsValidLicense())
			{
				RaiseTriggerError(binder, TriggerInstanceChain.AMTRIGGER_INVALIDLICENSE, R.ErrorInvalidTriggerLicense);
				return false;
			}

			bool added = false;

            lock (_InstancesLock)
            {
                if (InstanceMap.ContainsKey(binder.InstanceId))
                {
                    RaiseTriggerError(binder, TriggerInstanceChain.AMTRIGGER_NOTUNIQUEID, R.ErrorDuplicateTriggerId);
                }
                else
                {
                    TriggerInstance instance = CreateInstance(binder);
                    instance.InstanceList = this;

                    // Events are hooked before initialization so errors and logs raised during it
                    // reach the host; they are unhooked and the instance disposed if it throws.
                    AttachEvents(instance);
                    try
                    {
                        // False means not immediate mode, so firings from this instance reach the
                        // callback.
                        instance.RaiseInitialize(binder, false);
                        AttachInstance(instance);
                        added = true;
                    }
                    catch (TriggerException e)
                    {
                        DetachEvents(instance);
                        instance.Dispose();
                        // A TriggerException keeps its own code and message; any other exception
                        // is reported with code 5000 and its message placed in the initialization
                        // format string.
                        RaiseTriggerError(binder, e.Code, e.Message);
                    }
                    catch (Exception e)
                    {
                        DetachEvents(instance);
                        instance.Dispose();
                        RaiseTriggerError(binder, TriggerInitializationException.InitializationErrorCode, string.Format(R.ErrorTriggerInitialization_f, e.Message));
                    }
                }
            }

			return added;
		}

		/// <summary>
		/// True unless the Trigger's TriggerAttribute names a license and the runtime library
		/// reports it inactive. With no Trigger, attribute, license id or library, the check
		/// passes. A failure is also sent to the callback as a warning log.
		/// </summary>
		private bool IsValidLicense()
		{
			if (Trigger != null)
			{
				TriggerAttribute attribute = Trigger.GetType().GetCustomAttributes(typeof(TriggerAttribute), false).FirstOrDefault() as TriggerAttribute;
				if (attribute != null && String.IsNullOrWhiteSpace(attribute.LicenseId) == false)
				{
					if (RuntimeLibrary != null && RuntimeLibrary.IsTriggerActive(attribute.LicenseId) == false)
					{
						Debug.WriteLine(Trigger.Title + " trigger is not licensed");
						if (Callback != null)
							Callback.WriteToLogEvent(String.Empty, Trigger.Title + " trigger is not licensed", LogLevel.Warning);

						return false;
					}
				}
			}

			return true;
		}

		public bool UpdateAml(string aml)
		{
			return Update(RuntimeLibrary.CreateAndInitializeBinder(aml));
		}

		public bool UpdateConstruct(TriggerConstruct construct)
		{
			return Update(RuntimeLibrary.CreateAndInitializeBinder(construct));
		}

		/// <summary>
		/// Replaces an instance by removing it and adding the binder again; false if the id is
		/// unknown, or if the new binder is refused, when the old binder is added back.
		/// </summary>
		public bool Update(IBinder binder)
		{
			// A null binder or id is refused as Add refuses it.
			if (binder == null || binder.InstanceId == null)
				return Add(binder);

			// add license checking
			if (!IsValidLicense())
			{
				RaiseTriggerError(binder, TriggerInstanceChain.AMTRIGGER_INVALIDLICENSE, R.ErrorInvalidTriggerLicense);
				return false;
			}

            lock (_InstancesLock)
            {
                if (InstanceMap.ContainsKey(binder.InstanceId) == false)
                    return false;

                // Kept before detaching so its binder can be added back if the new one is refused.
                // The lock is held throughout, so other locked calls never see the id missing in
                // between.
                TriggerInstance instance = InstanceMap[binder.InstanceId];
                // Removes the map entry and disposes the old instance, so the following Add's
                // duplicate check passes.
                DetachInstance(binder.InstanceId);

                if (Add(binder))
                    return true;

                // Builds a fresh instance from the old binder; its result is ignored and false is
                // returned either way.
                Add(instance.Binder);
                return false;
            }
        }

		public string GetDetailsAml(string aml)
		{
			return GetDetails(RuntimeLibrary.CreateAndInitializeBinder(aml));
		}

		public string GetDetailsConstruct(TriggerConstruct construct)
		{
			return GetDetails(RuntimeLibrary.CreateAndInitializeBinder(construct));
		}

		/// <summary>
		/// Delegates to the Trigger, so the constructor must have created one.
		/// </summary>
		public string GetDetails(IBinder binder)
		{
			return this.Trigger.GetDetails(binder);
		}

		/// <summary>
		/// Tests the condition once with a temporary immediate-mode instance that is never added to
		/// the chain. Its events are hooked so its errors and logs reach the host, and the finally
		/// block disposes it on every path. firingParams is set only on Success.
		/// </summary>
		public EvaluationResult Evaluate(TriggerConstruct construct, out ITriggerResults firingParams)
		{
			firingParams = null;
			IBinder binder = this.RuntimeLibrary.CreateAndInitializeBinder(construct);
			TriggerInstance instance = CreateInstance(binder);
			instance.InstanceList = this;

			AttachEvents(instance);

			EvaluateConditionEventArgs args = null;
			try
			{
				try
				{
					// True marks immediate mode, which keeps any firing from this instance away
					// from the callback.
					instance.RaiseInitialize(binder, true);
				}
				catch (TriggerException e)
				{
					RaiseTriggerError(binder, e.Code, e.Message);
					return EvaluationResult.Undefined;
				}
				catch (Exception e)
				{
					RaiseTriggerError(binder, TriggerInitializationException.InitializationErrorCode, string.Format(R.ErrorTriggerInitialization_f, e.Message));
					return EvaluationResult.Undefined;
				}

				try
				{
					// Status is preset to Unsupported, so an instance whose handler leaves it
					// alone reports Unsupported rather than the default Undefined.
					args = new EvaluateConditionEventArgs()
					{
						Binder = binder,
						Status = EvaluationResult.Unsupported
					};
					instance.RaiseEvaluate(args);
				}
				catch (ResultUndefinedException)
				{
					// This exception means an undefined result, returned without an error event.
					return EvaluationResult.Undefined;
				}
				catch (TriggerException e)
				{
					RaiseTriggerError(binder, e.Code, e.Message);
					return EvaluationResult.Undefined;
				}
				catch (Exception e)
				{
					// Unexpected errors use code 5001 with the condition-evaluation format string.
					RaiseTriggerError(binder, TriggerInstanceChain.AMTRIGGER_ERROR_UNEXPECTED, string.Format(R.ErrorTriggerConditionEval_f, e.Message));
					return EvaluationResult.Undefined;
				}
			}
			finally
			{
				// The returns above run this block first, so the instance is disposed and unhooked
				// on every path.
				instance.Dispose();
				DetachEvents(instance);
			}

			// Maps the handler's status; any value outside the four known ones counts as
			// Undefined.
			if (args.Status == EvaluationResult.Unsupported)
				return EvaluationResult.Unsupported;
			else if (args.Status == EvaluationResult.Undefined)
				return EvaluationResult.Undefined;
			else if (args.Status == EvaluationResult.Success)
			{
				// Results start with the standard keys from the tagline, and a Parameters key that
				// matches one of them ignoring case is dropped.
				TriggerResults results = new TriggerResults(System.DateTimeOffset.Now, ConvertToAmlTagline(binder));
				foreach (KeyValuePair<string, object> detail in args.Parameters)
					results.Add(detail.Key, detail.Value);
				firingParams = results;
				return EvaluationResult.Success;
			}
			else if (args.Status == EvaluationResult.Failure)
				return EvaluationResult.Failure;
			else
			{
				return EvaluationResult.Undefined;
			}
		}

		/// <summary>
		/// True when an instance was removed. The id match ignores case, unlike Contains and
		/// Enable.
		/// </summary>
		public bool Remove(string triggerId)
		{
            TriggerInstance instance = null;

            lock (_InstancesLock)
            {
                instance = DetachInstance(triggerId);
            }
			return instance != null;
		}

		/// <summary>
		/// Switches one instance; false for an unknown id. While the chain is disabled the
		/// change waits for its next enable, as in AttachInstance.
		/// </summary>
		public bool Enable(string triggerId, bool isEnabled)
		{
			lock (_InstancesLock)
			{
				TriggerInstance instance = GetInstance(triggerId);
				if (instance == null)
					return false;

				// Example: while the chain is disabled, Enable("x", true) queues x for the next
				// chain enable and Enable("x", false) removes it from the queue; the instance
				// itself stays unchanged until then.
				if (IsEnabled)
					instance.IsEnabled = isEnabled;
				else if (!isEnabled)
					_PreviouslyEnabledTriggers.Remove(instance.Id);
				else if (!_PreviouslyEnabledTriggers.Contains(instance.Id))
					_PreviouslyEnabledTriggers.Add(instance.Id);
			}
			return true;
		}

		/// <summary>
		/// Exact, case-sensitive match on the id.
		/// </summary>
		public bool Contains(string triggerId)
		{
            lock (_InstancesLock)
            {
                return InstanceMap.ContainsKey(triggerId);
            }
		}

		/// <summary>
		/// Raises Initialized for subclass handlers only; it touches no instance and no timer.
		/// </summary>
		public void Initialize()
		{
			Initialized(this, new InstanceListInitializedEventArgs());
		}

		public int GetSupportedConstructId()
		{
			return this.Trigger.SupportedConstructId;
		}

		/// <summary>
		/// Upper-cased, though IsAmlIdSupported compares ignoring case anyway.
		/// </summary>
		public string GetSupportedAmlId()
		{
			return this.Trigger.SupportedAmlId.ToUpper();
		}

		/// <summary>
		/// Builds a fresh construct for the Trigger and lets the instance's binder write its
		/// settings into it; null for an unknown id.
		/// </summary>
		public TriggerConstruct GetConstruct(string triggerId)
		{
			
            lock (_InstancesLock)
            {
                if (InstanceMap.ContainsKey(triggerId) == false)
                    return null;

                TriggerConstruct construct = this.RuntimeLibrary.CreateConstruct(Trigger);
                InstanceMap[triggerId].Binder.Save(construct);
                return construct;
            }
		}

		public string GetAml(string triggerId)
		{
            lock (_InstancesLock)
            { 
                if (InstanceMap.ContainsKey(triggerId) == false)
                    return null;

                AmlTagline tagline = this.RuntimeLibrary.CreateTagline(Trigger);
                InstanceMap[triggerId].Binder.Save(tagline);
                return tagline.GetMarkup();
            }
		}

		/// <summary>
		/// One entry per instance, in list order. The lock is held across the whole loop, so the
		/// set cannot change midway, and the nested lock in GetConstruct is reentrant.
		/// </summary>
		public ArrayList GetAllConstructs()
		{
			ArrayList constructs = new ArrayList();

            lock (_InstancesLock)
            {
                foreach (TriggerInstance instance in Instances)
                    constructs.Add(GetConstruct(instance.Id));
            }
			return constructs;
		}

		public ArrayList GetAllAml()
		{
			ArrayList markup = new ArrayList();
			lock (_InstancesLock)
			{
				foreach (TriggerInstance instance in Instances)
					markup.Add(GetAml(instance.Id));
			}
			return markup;
		}

		public bool IsAmlIdSupported(string amlId)
		{
			return String.Equals(amlId, GetSupportedAmlId(), StringComparison.InvariantCultureIgnoreCase);
		}

		public bool IsConstructIdSupported(int constructType)
		{
			return constructType == this.GetSupportedConstructId();
		}

		public void TaskServicePreferencesChanged()
		{
		}

		/// <summary>
		/// Disabling first records the enabled instances and stops the timer. Each pass then
		/// detaches the instance at index 0; FindIndex matches Instances[0] itself first, so the
		/// list shrinks by one per pass and the loop ends.
		/// </summary>
		public virtual void Dispose()
		{
			IsEnabled = false;
            lock (_InstancesLock)
            {
                while (Instances.Count > 0)
                    DetachInstance(Instances[0].Id);
            }
		}
	}
}
