using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using System.Diagnostics;
using System.Threading;

using AutoMate.Constructs.v11;

namespace AutoMate.Triggers.Runtime
{
    /// <summary>
    /// Keeps one runtime type per trigger definition and creates each trigger's instance chain
    /// lazily, at most once. The chain map is only touched under _InstanceChainsLock.
    /// </summary>
    public abstract class TriggerRuntimeLibrary : TriggerLibrary, ITriggerRuntimeLibrary, IDisposable
    {
        private Dictionary<Trigger, TriggerInstanceChain> _InstanceChains;
        private string _ConfigurationPath;

        public TriggerRuntimeLibrary()
        {
            _InstanceChains = new Dictionary<Trigger, TriggerInstanceChain>();
            Runtimes = new Dictionary<Trigger, Type>();
            ConfigurationPath = null;
        }

        private object _InstanceChainsLock = new object();

        protected delegate void ChainLoopingHandler(TriggerInstanceChain chain);

        /// <summary>
        /// Runs the action on every chain while holding the chain lock. An exception from one chain
        /// is swallowed so the others still run, which means the action must not depend on every
        /// chain succeeding.
        /// </summary>
        protected void ForEachChain(ChainLoopingHandler action)
        {
            lock (this._InstanceChainsLock)
            {
                foreach (TriggerInstanceChain chain in this._InstanceChains.Values)
                {
                    try
                    {
                        action(chain);
                    }
                    catch
                    {
                        // try another
                    }
                }
            }
        }

        protected Dictionary<Trigger, Type> Runtimes { get; private set; }

        public void LoadAssembly(Assembly assy)
        {
            // Up to 12 attempts with a 5 second pause between them, so about a minute at most. A
            // FileLoadException stops the loop at once. The throwaway domain is unloaded in every
            // case, so nothing from the probe stays loaded in this process.
            for( var retries = 12; retries > 0; retries--)
            {
                Guid uid = Guid.NewGuid();
                // create a brand new app domain
                AppDomain domain = AppDomain.CreateDomain(uid.ToString());
                Debug.WriteLine("Total attempts left :" + retries.ToString());
                try
                {
#pragma warning disable CA1416
                    domain.Load("AutoMate.Triggers.SPEventListener, Version=1.0.0.0, Culture=neutral, PublicKeyToken=ba75d086ed79e5d0");
#pragma warning restore CA1416
                    // if we made it here, the load was successful
                    break;
                }
                // if we can't load this file, no need to wait and try again...
                catch (System.IO.FileLoadException)
                {
                    break;
                }
                catch(Exception ex)
                {
                    // this is only logged, so that we can see it in DebugView
                    Debug.WriteLine(ex.Message);
                }
                finally
                {
                    // make sure we release the DLL we just loaded
                    AppDomain.Unload(domain);
                }
                // wait before the next attempt
                Thread.Sleep(5000);
            }
            
            // look through the assembly, find all types that inherit from TriggerInstanceChain

            Debug.WriteLine(string.Format("TriggerRuntimeLibrary: LoadAssembly: {0}", assy.ToString()));

            // If the exported types can't be read, the method returns quietly and registers
            // nothing from this assembly.
            Type[] availableTypes = null;
            try 
            { 
                availableTypes = assy.GetExportedTypes(); 
            }
            catch (Exception ex) 
            { 
                Debug.WriteLine(string.Format("TriggerRuntimeLibrary LoadAssembly EXCEPTION: {0}", ex.Message)); }

            if (availableTypes == null)
                return;

            Debug.WriteLine(string.Format("TriggerRuntimeLibrary: Got {0} types", availableTypes.Count()));

            foreach (Type type in availableTypes)
            {
                if (type.IsSubclassOf(typeof(TriggerInstanceChain)))
                {
                    // A chain type is registered only when it has TriggerRuntimeAttribute with
                    // both Executes and RuntimeInstance set. Types without it are ignored
                    // silently.
                    TriggerRuntimeAttribute attribute = type.GetCustomAttributes(typeof(TriggerRuntimeAttribute), false).FirstOrDefault() as TriggerRuntimeAttribute;
                    if (attribute != null && attribute.Executes != null && attribute.RuntimeInstance != null)
                    {
                        Trigger trigger = LoadTriggerDefinition(attribute.Executes);
                        if (trigger != null)
                        {
                            // On a duplicate trigger key the first runtime loaded wins. That makes
                            // the load order in Initialize decide which runtime is used.
                            if (Runtimes.ContainsKey(trigger))
                            {
                                Debug.WriteLine(string.Format("A runtime for {0} has already been loaded", trigger.GetType().Name));
                            }
                            else
                                Runtimes.Add(trigger, type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no runtime is registered for the trigger. Otherwise it returns the one
        /// chain for that trigger, creating and registering it under the lock on first use.
        /// </summary>
        private TriggerInstanceChain GetOrCreateChain(Trigger trigger)
        {
            if (!Runtimes.ContainsKey(trigger))
                return null;

            TriggerInstanceChain chain;
            lock (this._InstanceChainsLock)
            {
                if (_InstanceChains.ContainsKey(trigger))
                    return _InstanceChains[trigger];

                // The runtime type needs a public parameterless constructor, because
                // Activator.CreateInstance calls it.
                chain = (TriggerInstanceChain)Activator.CreateInstance(Runtimes[trigger]);
                chain.SetRuntimeLibrary(this);
                _InstanceChains.Add(trigger, chain);
            }

            return chain;
        }

        private string GetDefaultConfigurationPath()
        {
            // The default path sits under CommonApplicationData\Automate, with the folder name
            // chosen by suite. For example, Premium gives ...\Automate\Automate Enterprise 2022.
            String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Automate");
            if (this.Suite == HostSuite.Premium)
            {
                path = Path.Combine(path, "Automate Enterprise 2022");
            }
            else
            {
                path = Path.Combine(path, "Automate 2022");
            }
            return path;
        }

        public virtual string ConfigurationPath
        {
            // Setting this to null goes back to the default path, which is worked out again on
            // each read.
            get { return (_ConfigurationPath != null ? _ConfigurationPath : GetDefaultConfigurationPath()); }
            set { _ConfigurationPath = value; }
        }

        /// <summary>
        /// Attempts to load any additional Triggers into the library
        /// </summary>
        public void Initialize()
        {
            // find the email trigger DLL
            string dllPath = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "AutoMate.Triggers.Email.Runtime.dll", SearchOption.TopDirectoryOnly).FirstOrDefault();
            // The email runtime is loaded before this library's own assembly. If both define a
            // runtime for the same trigger, the email one is kept.
            if( !string.IsNullOrEmpty(dllPath) )
                this.LoadAssembly(Assembly.LoadFile(dllPath));
            this.LoadAssembly(this.GetType().Assembly);
        }

        // The following CANNOT CHANGE - this interface is public, and might be called publicly by customers
        public ArrayList InstantiateChains(bool isInteractive)
        {
            // MainModule can throw when process access is restricted, and this call sits ahead of
            // any chain creation.
            Debug.WriteLine("Host :" + Process.GetCurrentProcess().MainModule.FileName);
            if (isInteractive)
                return InstantiateChainsByHost(HostProcess.EventMonitor);
            else
                return InstantiateChainsByHost(HostProcess.Service);
        }

        // The following functions are in support of the ITriggerRuntimeLibrary interface
        private ArrayList InstantiateChainsByHost(HostProcess host)
        {
            // A chain is created only when its attribute Host matches the requested host. The
            // exception is StartupInstanceChain under the Standard suite, which is created for
            // either host. A chain that already exists is returned whatever its host.
            ArrayList list = new ArrayList();

            // for every trigger that has a runtime
            foreach (Trigger trigger in this.Runtimes.Keys)
            {
                if (!Runtimes.ContainsKey(trigger))
                    continue;

                TriggerInstanceChain chain = null;
                lock (_InstanceChainsLock)
                {
                    if (_InstanceChains.ContainsKey(trigger))
                    {
                        chain = _InstanceChains[trigger];
                    }
                    else
                    {
                        Type type = this.Runtimes[trigger];
                        TriggerRuntimeAttribute attribute = type.GetCustomAttributes(typeof(TriggerRuntimeAttribute), false).FirstOrDefault() as TriggerRuntimeAttribute;

                        if (attribute != null)
                        {
                            // The type name is compared without regard to case, so renaming that
                            // class changes this behaviour.
                            if (attribute.Host == host || (this.Suite == HostSuite.Standard && type.Name.Equals("StartupInstanceChain", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                Debug.WriteLine(type.Name);
                                chain = (TriggerInstanceChain)Activator.CreateInstance(type);
                                chain.SetRuntimeLibrary(this);
                                _InstanceChains.Add(trigger, chain);
                            }
                            else
                                Debug.WriteLine(type.Name + " skipped because of an incompatible HostSuite");
                        }
                    }
                }

                if (chain != null)
                    list.Add(chain);
            }

            return list;
        }

        /// <summary>
        /// Finds the first runtime whose SupportedAmlId matches, ignoring case, and returns its
        /// shared chain. Returns null when none matches.
        /// </summary>
        public IInstanceChain InstantiateChain(string amlId)
        {
            foreach (KeyValuePair<Trigger, Type> pair in this.Runtimes)
                if (string.Equals(pair.Key.SupportedAmlId, amlId, StringComparison.InvariantCultureIgnoreCase))
                    return this.GetOrCreateChain(pair.Key);
            
            return null;
        }

        public ArrayList GetAllInstanceAml()
        {
            ArrayList list = new ArrayList();
            
            this.ForEachChain(
                    (TriggerInstanceChain chain) =>
                    {
                        list.AddRange(chain.GetAllAml());
                    });

            return list;
        }

        public ArrayList GetAllInstanceConstructs()
        {
            ArrayList list = new ArrayList();
            
            this.ForEachChain(
                    (TriggerInstanceChain chain) =>
                    {
                        list.AddRange(chain.GetAllConstructs());
                    });
            
            return list;
        }

        // Implicit implementation of ITriggerRuntimeLibrary:ConfigurationPath not possible
        // We actually want an explicit implementation to overwrite the base class (TriggerLibrary) method / all the non-explicit implementations are sealed and cannot be overwritten.
        // Implicit implementations are considered overriding child class as well so no matter how many levels of inheritance we traverse, all the signature
        // are the same for the method or property and when we call the method or property from any of the hierchical objects it will always call the latest(child)
        // implementation of the same in the Base class as well -  Don't remove this, compiler will not throw error if removed.
        #region ITriggerRuntimeLibrary Members
        System.Collections.ArrayList ITriggerRuntimeLibrary.TriggerLicenseIds => base.TriggerLicenseIds;
        
        void ITriggerRuntimeLibrary.SetActiveTriggerLicenseIds(string triggerLicenseIds) => base.SetActiveTriggerLicenseIds(triggerLicenseIds);

        #endregion
        // This is the ITriggerRuntimeLibrary equivalent to the Dispose pattern used by .NET
        public void Dispose()
        {
            // Disposes every chain, swallowing errors so the rest still get disposed, then clears
            // both maps. After this call, LoadAssembly must run again before any chain can be
            // created.
            lock (this._InstanceChainsLock)
            {
                foreach (TriggerInstanceChain chain in this._InstanceChains.Values)
                {
                    try
                    {
                        chain.Dispose();
                    }
                    catch
                    {
                        // try other chains
                    }
                }
                this._InstanceChains.Clear();
                this.Runtimes.Clear();
            }
        }

        /// <summary>
        /// Parsing and binder errors are not caught here and reach the caller. ConstructToAml, by
        /// contrast, swallows them.
        /// </summary>
        public TriggerConstruct AmlToConstruct(string aml)
        {
            Debug.WriteLine("AmlToConstruct being called with " + aml);
            AmlTagline tagline = new AmlTagline();
            tagline.ParseAml(aml);
            IBinder binder = this.CreateAndInitializeBinder(tagline);
            TriggerConstruct construct = this.CreateAndInitializeConstruct(binder);
            return construct;
        }

        public string ConstructToAml(TriggerConstruct construct)
        {
            Debug.WriteLine("ConstructToAml being called with construct " + construct.GetType().ToString());
            // Any conversion failure, or a null tagline, gives an empty string rather than an
            // exception.
            string aml = string.Empty;

            try
            {
                IBinder binder = this.CreateAndInitializeBinder(construct);
                AmlTagline tagline = this.CreateAndInitializeTagline(binder);

                if (tagline != null)
                    aml = tagline.GetMarkup();
            }
            catch (Exception)
            {
                // making sure not to trip up the whole application on converting back to AML
            }

            return aml;
        }

        /// <summary>
        /// Returns null for a binder type that isn't in BinderMap.
        /// </summary>
        public TriggerInstanceChain CreateInstanceChain(Type binderType)
        {
            if (!this.BinderMap.ContainsKey(binderType))
                return null;

            return this.GetOrCreateChain(this.BinderMap[binderType]);
        }

        public TriggerInstanceChain CreateInstanceChain(IBinder binder, bool addToList)
        {
            TriggerInstanceChain chain = this.CreateInstanceChain(binder.GetType());

            if (chain == null)
                return null;

            // The binder is added only when asked for. Without that, the caller gets the shared
            // chain with nothing added to it.
            if (addToList)
                chain.Add(binder);

            return chain;
        }
    }
}
