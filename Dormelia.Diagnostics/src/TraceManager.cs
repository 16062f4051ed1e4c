using System;
using System.Threading;
using System.Collections;
using System.Runtime.Remoting;
using System.Reflection;
using System.Globalization;

namespace Dormelia.Diagnostics
{
    #region Publisher Worker

    /// <summary>
    /// Defines a Publisher Worker for dispatching trace messages to publishers.
    /// </summary>
    internal class PublisherWorker
    {
        public PublisherWorker() : this(null, null) {}
        public PublisherWorker(PublisherSettings PublisherSettings, ITracePublisher Publisher) 
        {
            _publisher = Publisher;
            _publisherSettings = PublisherSettings;
            _outBoxQueue = new Queue();
            // Each publisher gets its own background thread, so a slow publisher delays only its
            // own queue. Background threads do not keep the process alive at exit.
            _workerThread = new Thread(new ThreadStart(Run));
            _workerThread.IsBackground = true;
            _workerThread.Priority = ThreadPriority.Normal;
        }

        public void StartProcessing()
        {
            // A Thread object cannot be restarted once it has finished. After StopProcessing, a
            // new worker must be created, which InitializePublishWorkersFromSettings does.
            if (!_workerThread.IsAlive)
            {
                _workerThread.Start();
            }
        }

        public void StopProcessing()
        {
            if (_workerThread.IsAlive)
            {
                _workerThread.Abort();
            }
        }

        public PublisherSettings Settings
        {
            set { _publisherSettings = value; }
            get { return _publisherSettings; }
        }

        public void Enqueue(TraceMessage NewTraceMessage)
        {
            lock(_outBoxQueue)
            {
                _outBoxQueue.Enqueue(NewTraceMessage);
            }
            // The event is set after the lock is released. If several enqueues happen before a
            // wake-up, they share one signal, and the inner loop then drains the whole queue.
            _dequeueEvent.Set();
        }

        private void Run()
        {
            try
            {
                TraceMessage traceMsg = null;
                while(true)
                {
                    // The queue is drained completely before waiting, because the AutoResetEvent
                    // holds only one pending signal.
                    while(_outBoxQueue.Count > 0)
                    {
                        try
                        {
                            traceMsg = null;
                            lock(_outBoxQueue)
                            {
                                traceMsg = _outBoxQueue.Dequeue() as TraceMessage;
                            }
                            
                            if(traceMsg != null && _publisher != null)
                            {
                                // The publisher receives only the extra attributes left after
                                // mode, assembly and type were removed.
                                _publisher.Publish(traceMsg, _publisherSettings.OtherAttributes);
                            }
                        }
                        catch (ThreadAbortException )
                        {
                            return;
                        }
                        catch (Exception)
                        {
                            // We will not handle critical exceptions..
                        }
                    }
                    _dequeueEvent.WaitOne();
                }
            }
            catch(ThreadAbortException)
            {
                // We are done, the thread has been aborted..
            }
        }

        private Queue _outBoxQueue = null;
        private ITracePublisher _publisher = null;
        private PublisherSettings _publisherSettings = null;
        private Thread _workerThread = null;
        private AutoResetEvent _dequeueEvent = new AutoResetEvent(false);
    }

    #endregion

    /// <summary>
    /// The Trace Manager for the trace framework.
    /// </summary>
    public class TraceManager
    {
        /// <summary>
        /// Constructs a new Trace Manager based given trace settings.
        /// (Publishers, Switches, etc..)
        /// </summary>
        public TraceManager(TraceSettings NewTraceSettings) 
        {
            _traceSettings = NewTraceSettings;
            // The filter thread is created but not started here. Work begins only when StartWork
            // is called.
            CreateFilterThread();
            InitializePublishWorkersFromSettings();
        }

        /// <summary>
        /// Creates the filter thread..
        /// </summary>
        private void CreateFilterThread() 
        {
            _filterThread = new Thread(new ThreadStart(FilterThreadWorker));
            _filterThread.IsBackground = true;
            _filterThread.Priority = ThreadPriority.Normal;
        }

        /// <summary>
        /// Accessor / Mutator  to the current trace settings object.
        /// </summary>
        public TraceSettings TraceSettings
        {
            get { return _traceSettings; }
            set { UpdateSettings(value); }
        }

        /// <summary>
        /// Returns wether the Trace Manager is currently active (i.e. available to process
        /// incoming trace messages.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>
        /// Stops processing. The filter thread is aborted and publishers
        /// are signalled to stop processing.
        /// </summary>
        public void EndWork()
        {
            if (!_isActive) return;
            
            if (_filterThread != null)
            {
                // Aborting threads discards any messages still waiting in the inbox and outbox
                // queues.
                _filterThread.Abort();
                _filterThread = null;
            }

            if (_publishWorkers != null)
            {
                PublisherWorker publisherWorker;
                
                foreach(DictionaryEntry worker in _publishWorkers)
                {
                    publisherWorker = worker.Value as PublisherWorker;
                    if (publisherWorker != null)
                    {
                        publisherWorker.StopProcessing();
                    }
                }
                // After stopping, the workers are gone. StartWork rebuilds them from the current
                // settings, unless new settings have already done so.
                _publishWorkers.Clear();
            }
            _isActive = false;
        }

        /// <summary>
        /// Initializes Publish Workers from available settings.
        /// </summary>
        private void InitializePublishWorkersFromSettings()
        {
            // Workers are rebuilt from scratch. When Activate fails, the publisher is skipped, and
            // its messages are dropped because it has no entry in the table.
            _publishWorkers.Clear();
            
            ITracePublisher publisher;
            PublisherWorker publisherWorker;
            
            foreach(PublisherSettings publisherSettings in _traceSettings.Publishers)
            {
                try
                {
                    // create a new object
                    publisher = Activate(publisherSettings.AssemblyName, 
                        publisherSettings.TypeName) as ITracePublisher;

                    // A worker is created before the duplicate check, and a worker for a duplicate
                    // Id is then discarded without ever being started.
                    publisherWorker = new PublisherWorker(publisherSettings, publisher);
                    if (_publishWorkers.Contains(publisherSettings.Id)) continue;

                    // add it to our hashtable
                    _publishWorkers.Add(publisherSettings.Id, publisherWorker);
                }
                catch (Exception)
                {
                    // Publisher couldn't be activated, therefore continue..
                }
            }
        }

        /// <summary>
        /// Updates settgings, if update is not being processed.
        /// </summary>
        private void UpdateSettings(TraceSettings NewTraceSettings)
        {
            // Settings cannot be changed while the manager is running. The caller must call
            // EndWork first, as OnConfigChanged does, or the assignment is silently ignored.
            if (_isActive) return;
            _traceSettings = NewTraceSettings;
            InitializePublishWorkersFromSettings();
        }

        /// <summary>
        /// Kickstarts processing.
        /// </summary>
        public void StartWork()
        {
            if (_isActive) return;
            // A thread cannot be started twice, so EndWork dropped the old workers.
            if (_publishWorkers.Count == 0) InitializePublishWorkersFromSettings();
            
            PublisherWorker publisherWorker;
            foreach(DictionaryEntry worker in _publishWorkers)
            {
                publisherWorker = worker.Value as PublisherWorker;
                if (publisherWorker != null)
                {
                    publisherWorker.StartProcessing();
                }
            }
            // EndWork sets the filter thread to null, so a fresh thread is created for a restart.
            if (_filterThread == null)
            {
                CreateFilterThread();
            }

            _filterThread.Start();
            _isActive = true;
        }

        /// <summary>
        /// The finalizer stops the threads if the manager is collected while it is still running.
        /// </summary>
        ~TraceManager() {EndWork();}

        /// <summary>
        /// Provides threaded processing of trace messages in
        /// an asynchronous fashion.
        /// </summary>
        public void FilterThreadWorker() 
        {
            try
            {
                while(true)
                {
                    while(_inBoxQueue.Count > 0)
                    {
                        try
                        {
                            if (_traceSettings != null)
                            {
                                TraceMessage traceMsg = null;
                                lock(_inBoxQueue)
                                {
                                    traceMsg = _inBoxQueue.Dequeue() as TraceMessage;
                                }
                            
                                // Messages are filtered per type name and level here, on the
                                // filter thread, rather than on the calling thread. Only
                                // publishers whose mode is on and that have a worker receive the
                                // message.
                                if(_traceSettings.TraceTypeFilter.IsValidToPublish(traceMsg.TypeName, traceMsg.Level))
                                {
                                    foreach(PublisherSettings publisherSettings in _traceSettings.Publishers )
                                    {
                                        if(    (publisherSettings.Mode != PublisherMode.Off)
                                            && (_publishWorkers.Contains(publisherSettings.Id)))
                                        {
                                            PublisherWorker worker = 
                                                _publishWorkers[publisherSettings.Id] as PublisherWorker;

                                            if (worker != null)
                                            {
                                                worker.Enqueue(traceMsg);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            return;
                        }
                        catch (Exception)
                        {
                            // Suppress all other exception types. The filter thread
                            // must not be disrupted by security or invalid input issues.
                        }
                    }
                    _dequeueEvent.WaitOne();
                }
            }
            catch(ThreadAbortException)
            {
                // We are done, the thread has been aborted..
            }
        }

        /// <summary>
        /// Queues a new trace message for publishing.
        /// </summary>
        public void Write(TraceMessage traceMsg)
        {
            try
            {
                if (traceMsg == null) return;

                if (_traceSettings == null) return;
                // The global Off mode drops messages before they are queued. Per-type filtering
                // happens later, on the filter thread.
                if (_traceSettings.Mode == TraceMode.Off) return;

                lock (_inBoxQueue)
                {
                    _inBoxQueue.Enqueue(traceMsg);
                }
                _dequeueEvent.Set();
            }
            catch(Exception generalEx)
            {
                System.Diagnostics.Trace.WriteLine(generalEx);
                // Never allow an exception to disrupt the application flow.
            }
        }

        /// <summary>
        /// Reflects objects from strings.
        /// </summary>
        private object Activate(string assembly, string typeName)
        {
            // This loads the publisher by assembly and type name through the type's public
            // parameterless constructor. The result must implement ITracePublisher, otherwise the
            // cast in the caller yields null and the worker publishes nothing.
            return AppDomain.CurrentDomain.CreateInstanceAndUnwrap(
                                                        assembly,
                                                        typeName,
                                                        false,
                                                        BindingFlags.Default,
                                                        null, 
                                                        null, 
                                                        CultureInfo.InvariantCulture, 
                                                        null, 
                                                        null);
        }

        private Queue _inBoxQueue = new Queue();
        private Thread _filterThread = null;
        private Hashtable _publishWorkers = new Hashtable();
        private TraceSettings _traceSettings = null;
        private bool _isActive = false;
        private AutoResetEvent _dequeueEvent = new AutoResetEvent(false);
        private const string TRACEMANAGEMENT_CONFIG_SECTION = "traceManagement";
    }
}
