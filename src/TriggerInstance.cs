/*
 * Base class for one trigger instance. It holds the binder for its configuration and raises public
 * events for firing, errors, updates and logging. The owning TriggerInstanceChain sets
 * InstanceList and then calls RaiseInitialize, which reads the chain's Trigger; after that,
 * RaiseEvaluate and RaisePoll forward to protected events that subclasses handle. Subclasses call
 * FireTrigger, which applies immediate-mode, ignore-existing-condition and multi-fire rules before
 * raising TriggerFired under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using AutoMate.Resources.Triggers;

namespace AutoMate.Triggers.Runtime
{
    public abstract class TriggerInstance : IDisposable
    {
        /// <summary>
        /// Counts FireTrigger calls toward MultiFireValue. It is reset to zero when a fire is
        /// reached and on each initialization.
        /// </summary>
        private int _TriggerFiredCount;
        /// <summary>
        /// Time of the last finished poll, null until the first RaisePoll completes; FireTrigger
        /// reads it to drop fires during the first poll.
        /// </summary>
        private DateTime? _PreviouslyPolled;
        private bool _IsEnabled;
        /// <summary>
        /// Serializes TriggerFired handlers, so concurrent fires from different threads reach
        /// subscribers one at a time.
        /// </summary>
        private object _TriggerFireLock = new object();

        /// <summary>
        /// Every event starts with an empty handler, so raising it needs no null check even with no
        /// subscribers.
        /// </summary>
        public event TriggerFiredHandler TriggerFired = (e, args) => { };
        public event TriggerErrorHandler TriggerError = (e, args) => { };
        public event TriggerUpdateHandler TriggerUpdate = (e, args) => { };
        public event TriggerLoggingHandler TriggerLogging = (e, args) => { };

        /// <summary>
        /// Subclass hooks; the chain drives them through the internal Raise methods.
        /// </summary>
        protected event InstanceInitializedHandler Initialized = (e, args) => { };
        protected event EvaluateConditionHandler Evaluating = (e, args) => { };
        protected event InstanceEnabledHandler Enabled = (e, args) => { };
        protected event InstanceDisabledHandler Disabled = (e, args) => { };
        protected event PollHandler Poll = (e, args) => { };

        protected TriggerInstance()
        {
            _IsEnabled = false;
            _PreviouslyPolled = null;
            this.IsInImmediateMode = false;
        }

        /// <summary>
        /// Reads through Binder, which stays null until RaiseInitialize, so calling this earlier
        /// throws NullReferenceException.
        /// </summary>
        public string Id { get { return this.Binder.InstanceId; } }
        protected Trigger Trigger { get; private set; }
        protected TriggerRuntimeLibrary RuntimeLibrary { get { return this.InstanceList.RuntimeLibrary; } }
        public TriggerInstanceChain InstanceList { get; internal set; }

        public bool IsEnabled 
        { 
            get { return _IsEnabled; }
            set 
            { 
                // Assigning the current value does nothing, so Enabled and Disabled fire only on
                // real transitions.
                if (value == _IsEnabled)
                    return;
                
                // The field is updated before raising, so handlers already see the new state.
                _IsEnabled = value; 
                if (value)
                    this.Enabled(this, new InstanceEnabledEventArgs());
                else
                    this.Disabled(this, new InstanceDisabledEventArgs());
            }
        }

        public bool IsInImmediateMode { get; private set; }
        public IBinder Binder { get; private set; }

        /// <summary>
        /// Turns a wildcard pattern into an anchored regex. Escape turns * and ? into \* and \?,
        /// which are then mapped to .* and ., and every other character stays literal; e.g.
        /// "log*.t?t" becomes ^log.*\.t.t$.
        /// </summary>
        protected static Regex GetRegexFromExpression(string expr)
        {
            if (expr == null)
                return null;

            string regEx = Regex.Escape(expr); 
            regEx = regEx.Replace(@"\*", ".*").Replace(@"\?", ".");
            // The anchors require the whole input to match, and Singleline lets the dots also
            // match newlines.
            return new Regex("^" + regEx + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Splits on '|' before escaping, converts each part as above with its own anchors, and
        /// joins the parts as alternatives; e.g. "a*|b" becomes ^a.*$|^b$. An empty part yields ^$,
        /// which matches only empty input.
        /// </summary>
        protected static Regex GetRegexFromPipedExpressions(string expr)
        {
            if (expr == null)
                return null;
                
            List<string> list = new List<string>();
            foreach(string sExp in expr.Split('|'))
            {
                string regEx = Regex.Escape(sExp); 
                regEx = regEx.Replace(@"\*", ".*").Replace(@"\?", ".");
                list.Add("^" + regEx + "$");
            }
            
            return new Regex(string.Join("|",list), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Goes through the chain's callback on every call, so InstanceList and its Callback must
        /// be set.
        /// </summary>
        protected bool IsRunningAsService { get { return this.InstanceList.Callback.IsRunningAsService(); } }

        protected string GetTaskNameById(string taskId)
        {
            return this.InstanceList.Callback.GetTaskNameByTaskID(taskId);
        }

        /// <summary>
        /// Messages without a level are logged at Verbose.
        /// </summary>
        protected void Log(string message)
        {
            this.Log(LogLevel.Verbose, message);
        }

        protected void Log(LogLevel level, string message)
        {
            // Logging leaves as the TriggerLogging event carrying this instance's binder, so
            // listeners can tell which instance wrote it.
            this.RaiseWriteToLog(new TriggerLoggingEventArgs()
            {
                Binder = this.Binder,
                LogLevel = level,
                Message = message
            });
        }

        protected void LogFormat(string format, params object[] args)
        {
            try
            {
                // A format error is logged at Error level rather than thrown.
                this.Log(LogLevel.Verbose, string.Format(format, args));
            }
            catch (Exception ex)
            {
                this.Log(LogLevel.Error, ex.Message + " --- " + ex.StackTrace );
            }
        }

        /// <summary>
        /// Unlike the overload above, a format error here propagates to the caller.
        /// </summary>
        protected void LogFormat(LogLevel level, string format, params object[] args)
        {
            this.Log(level, string.Format(format, args));
        }

        protected void FireTrigger()
        {
            FireTrigger(new FiringParameters());
        }

        protected void FireTrigger(FiringParameters details)
        {
            IBinder binder = this.Binder;
            
            // Firing in immediate mode is an error, and the check comes before any counting.
            if (this.IsInImmediateMode)
                throw new TriggerException(R.ErrorCannotFireInImmediateMode);

            // While the chain polls and the binder ignores existing conditions, calls made before
            // the first poll finishes are dropped. These calls do not count toward multi-fire.
            if (this.InstanceList.IsPolling && binder.IgnoreExistingCondition && !_PreviouslyPolled.HasValue)
                return;

            // Without multi-firing every call goes on. With it, the counter must reach
            // MultiFireValue: with 3, the first two calls only count and the third fires. A value
            // of 1 or less fires on every call.
            if ((!binder.IsMultiFiringEnabled) || (++_TriggerFiredCount >= binder.MultiFireValue))
            {
                // The reset happens even when the instance is disabled, so calls made while
                // disabled still use up the count.
                _TriggerFiredCount = 0;

                if (this.IsEnabled)
                {
                    TriggerFiredEventArgs args = new TriggerFiredEventArgs(details) { Binder = binder };
                    this.RaiseTriggerFired(args);
                }
            }
        }

        private void RaiseTriggerFired(TriggerFiredEventArgs args)
        {
            lock (_TriggerFireLock)
            {
                TriggerFired(this, args);
            }
        }

        protected void RaiseTriggerError(TriggerErrorEventArgs args)
        {
            TriggerError(this, args);
        }

        protected void RaiseTriggerUpdate(TriggerUpdateEventArgs args)
        {
            TriggerUpdate(this, args);
        }

        /// <summary>
        /// Raises an update carrying only this instance's binder.
        /// </summary>
        protected void RaiseTriggerUpdate()
        {
            this.RaiseTriggerUpdate(new TriggerUpdateEventArgs()
            {
                Binder = this.Binder
            });
        }

        private void RaiseWriteToLog(TriggerLoggingEventArgs args)
        {
            this.TriggerLogging(this, args);
        }

        /// <summary>
        /// Clears the fire counter and poll history, so re-initializing restarts multi-fire
        /// counting and first-poll suppression. InstanceList must already be set, because Trigger
        /// is copied from it.
        /// </summary>
        internal void RaiseInitialize(IBinder binder, bool isInImmediateMode)
        {
            _TriggerFiredCount = 0;
            _PreviouslyPolled = null;
            this.IsInImmediateMode = isInImmediateMode;
            this.Binder = binder;
            this.Trigger = this.InstanceList.Trigger;
            // Binder and Trigger are already in place when subclass handlers run.
            this.Initialized(this, new InstanceInitializedEventArgs()
            {
                Binder = binder,
                IsInImmediateMode = isInImmediateMode
            });
        }

        internal void RaiseEvaluate(EvaluateConditionEventArgs args)
        {
            this.Evaluating(this, args);
        }

        internal void RaisePoll()
        {
            // Handlers receive the current time and the previous poll time, which is null on the
            // first poll.
            PollEventArgs args = new PollEventArgs()
            {
                Binder = this.Binder,
                PollTime = DateTime.Now,
                PreviousPollTime = _PreviouslyPolled
            };
            this.Poll(this, args);
            // Stored only after handlers return, so a FireTrigger from inside the first poll still
            // sees no previous poll.
            _PreviouslyPolled = args.PollTime;
        }

        /// <summary>
        /// Disposing only disables the instance, raising Disabled if it was enabled; overrides that
        /// skip base.Dispose lose this.
        /// </summary>
        public virtual void Dispose()
        {
            this.IsEnabled = false;
        }
    }
}
