/*
 * Turns the trace configuration section into a TraceSettings object, builds and starts one
 * TraceManager from it, and keeps that manager's settings in step with later edits of the
 * configuration file. LoadSettings reads the section's mode, then each publishers/publisher
 * element, then each switches/switch element, throwing ConfigurationException on missing required
 * attributes. Create returns a single static manager for the app domain and, on first use, sets a
 * FileSystemWatcher on the configuration file. On a change, OnConfigChanged re-reads the file from
 * disk, parses the section again and swaps the settings into the running manager; a failed reload
 * keeps the old settings.
 */
using System;
using System.Xml;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Globalization;

namespace Dormelia.Diagnostics
{
    #region Configuration Handler

    /// <summary>
    /// Tracing configuration section handler.
    /// </summary>
    public class TraceManagementSectionHandler : IConfigurationSectionHandler
    {
        #region IConfigurationSectionHandler

        /// <summary>
        /// Called by the configuration system when the section is requested. The first manager
        /// is kept here and returned on every later call, since not every configuration system
        /// caches it, which is why later reloads change its settings in place rather than
        /// replacing it.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            // Locking on the type serialises concurrent first requests, so only one manager, with
            // one watcher and one set of threads, is built.
            lock (typeof(TraceManagementSectionHandler))
            {
                // Later calls ignore the section passed in and return the existing manager; new
                // settings reach it only through OnConfigChanged.
                if (_manager == null) _manager = CreateManager(section);
                return _manager;
            }
        }

        /// <summary>
        /// The manager is started before the watcher is set, and any exception raised here passes
        /// out of Create to whoever called GetConfig, leaving _manager unset.
        /// </summary>
        private TraceManager CreateManager(XmlNode section)
        {
            // We dont need the parent and configContext parameters.

            _sectionRootNodeName = section.Name;

            if (section == null)
            {
                throw new ConfigurationException("Trace section node is null.");
            }

            // load the settings
            TraceSettings settings = LoadSettings(section);

            // Using the loaded settings, construct a new TraceManager object

            TraceManager mgr = new TraceManager(settings);
            
            // Kick it off..
            mgr.StartWork();
            
            // Set up a watch for config changes..
            WatchForConfigChanges();
            return mgr;
        }
        #endregion

        #region Dynamic Reconfiguration Methods

        /// <summary>
        /// Reloads configuration settings
        /// </summary>
        private TraceSettings ReloadSettings(string RootNodeName)
        {
            TraceSettings settings = null;

            // The file is parsed afresh from disk because asking the configuration system again
            // would only return the existing manager.
            XmlDocument config = LoadXmlSettings( );
            if ( config == null )
            {
                throw new ConfigurationException("Could not access configuration file");
            }

            // The path looks for the section as a direct child of a configuration element, e.g.
            // root name traceManagement gives "//configuration/traceManagement"; a section nested
            // inside a section group is not found and the reload throws.
            XmlNode rootNode = config.SelectSingleNode( 
                string.Format("//configuration/{0}", RootNodeName));
            if( rootNode == null)
            {
                throw new ConfigurationException(
                    string.Format("Configuration section {0} not found", RootNodeName) );
            }
            settings = LoadSettings( rootNode );

            return settings;
        }
        #endregion

        #region Load Settings

        /// <summary>
        /// All three readers fill this same TraceSettings object in place, and their return values
        /// are ignored here. A missing publishers or switches element gives an empty node list, so
        /// either part may be left out.
        /// </summary>
        private TraceSettings LoadSettings(XmlNode RootNode) 
        {
            TraceSettings settings = new TraceSettings();

            readManagementSettings(RootNode, settings);
            readPublisherSettings(RootNode.SelectNodes("publishers/publisher"), settings);
            readSwitchSettings(RootNode.SelectNodes("switches/switch"), settings);

            return settings;
        }

        /// <summary>
        /// Reads Management Mode Settings.
        /// </summary>
        private TraceSettings readManagementSettings(XmlNode TraceManagementNode, TraceSettings CurrentSettings)
        {
            TraceSettings settings = CurrentSettings;
            if(TraceManagementNode == null) return settings;

            XmlAttribute tempAttribute = null;

            // Read the Mode attribute.
            tempAttribute = TraceManagementNode.Attributes[TRACEMANAGEMENT_ATTRIB_MODE];
            // mode is the only required attribute on the section root; without it the whole
            // section is rejected.
            if (tempAttribute == null)
            {
                throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                    "The attribute {0} is not defined in the trace configuration section of the config file. Please set the attribute.",
                    TRACEMANAGEMENT_ATTRIB_MODE));
            }
            
            // Compared case-insensitively: "on", "On" and "ON" switch tracing on, and any other
            // value, including an empty one, turns it off rather than failing.
            if(tempAttribute.Value.ToUpper(CultureInfo.InvariantCulture) == "ON")
            {
                settings.Mode = TraceMode.On;
            }
            else
            {
                settings.Mode = TraceMode.Off;
            }
                
            return settings;
        }

        /// <summary>
        /// Reads Publisher Information for the tracing framework.
        /// </summary>
        private TraceSettings readPublisherSettings(XmlNodeList PublisherNodes, TraceSettings CurrentSettings)
        {
            TraceSettings settings = CurrentSettings;
            XmlAttributeCollection pubAttribs = null;

            if(PublisherNodes == null) return settings;
            
            //Iterate through different publishers
            foreach(XmlNode pubNode in PublisherNodes)
            {
                pubAttribs = pubNode.Attributes;

                if (pubAttribs == null)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The configured publisher {0} has no attributes defined in the tracemanagement config section. Please add the required attributes.",
                        pubNode.Name));
                }

                //We have pub attributes, grab the Mode & Assembly attribute
                PublisherSettings publisherSettings = new PublisherSettings();

                // RemoveNamedItem both reads and removes each reserved attribute, so once mode,
                // assembly and type are taken the loop below sees only the publisher's own
                // settings, such as "source" for the event log publisher. This changes the loaded
                // XML node itself.
                XmlNode tempAttribNode = null;
              

                // Obtain the Mode attribute value.
                tempAttribNode = pubAttribs.RemoveNamedItem(TRACEMANAGEMENT_ATTRIB_MODE);
                if (tempAttribNode == null)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} is not defined for the configuresd publisher {1} of the config file. Please set the attribute.",
                        TRACEMANAGEMENT_ATTRIB_MODE, pubNode.Name));
                }
                // As for the section, only a case-insensitive "ON" enables the publisher; any
                // other value leaves it configured but skipped by the manager's filter thread.
                if(tempAttribNode.Value.ToUpper(CultureInfo.InvariantCulture) == "ON")
                {
                    publisherSettings.Mode = PublisherMode.On;
                }
                else
                {
                    publisherSettings.Mode = PublisherMode.Off;
                }
                    
                // Obtain the Publisher Assembly Name attribute value.
                tempAttribNode = pubAttribs.RemoveNamedItem(TRACEMANAGEMENT_ATTRIB_ASSEMBLY);
                if (tempAttribNode == null)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} is not defined for the configured publisher {1} of the config file. Please set the attribute.",
                        TRACEMANAGEMENT_ATTRIB_ASSEMBLY, pubNode.Name));
                }
                // Assembly and type must both be present and non-empty because the manager creates
                // the publisher by reflection from exactly these two strings.
                if (tempAttribNode.Value.Length == 0)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} has no value assigned for the configured publisher {1} of the config file. Please set the value of the attribute.",
                        TRACEMANAGEMENT_ATTRIB_ASSEMBLY, pubNode.Name));
                }
                publisherSettings.AssemblyName = tempAttribNode.Value;
                

                // Obtain the Publisher Type Name attribute value.
                tempAttribNode = pubAttribs.RemoveNamedItem(TRACEMANAGEMENT_ATTRIB_TYPE);
                if (tempAttribNode == null)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} is not defined for the configured publisher {1} of the config file. Please set the attribute.",
                        TRACEMANAGEMENT_ATTRIB_TYPE, pubNode.Name));
                }
                if (tempAttribNode.Value.Length == 0)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} has no value assigned for the configured publisher {1} of the config file. Please set the value of the attribute.",
                        TRACEMANAGEMENT_ATTRIB_TYPE, pubNode.Name));
                }
                publisherSettings.TypeName = tempAttribNode.Value;

                // Obtain any additional configuration attributes.
                foreach(XmlAttribute attrib in pubAttribs)
                {
                    // These pairs become the NameValueCollection the publisher receives with every
                    // message it is asked to publish.
                    publisherSettings.AddOtherAttribute(attrib.Name, attrib.Value);
                }

                settings.AddPublisher(publisherSettings);
            }
            
            return settings;
        }

        /// <summary>
        /// Reads Type Switches associated with the tracing framework.
        /// </summary>
        private TraceSettings readSwitchSettings(XmlNodeList SwitchNodes, TraceSettings CurrentSettings)
        {
            TraceSettings settings = CurrentSettings;
            XmlAttributeCollection switchAttribs = null;

            if(SwitchNodes == null) return settings;
    
            //Iterate through different switches
            foreach(XmlNode switchNode in SwitchNodes)
            {
                switchAttribs = switchNode.Attributes;

                if (switchAttribs == null)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The configured switch {0} has no attributes defined in the tracemanagement config section. Please add the required attributes.",
                        switchNode.Name));
                }

                XmlAttribute tempAttribNode = null;
                string switchType;
                string levelStr;
                TraceLevel newLevel;

                // Obtain the switch type.
                tempAttribNode = switchAttribs[TRACEMANAGEMENT_ATTRIB_TYPE];
                if (tempAttribNode == null)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} is not defined for the configured switch {1} of the config file. Please set the attribute.",
                        TRACEMANAGEMENT_ATTRIB_TYPE, switchNode.Name));
                }
                // The switch type is the name the TraceTypeFilter compares with the TypeName
                // recorded on each message.
                switchType = tempAttribNode.Value;
                if (switchType.Length == 0)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} has no value assigned for the configured switch {1} of the config file. Please set the attribute.",
                        TRACEMANAGEMENT_ATTRIB_TYPE, switchNode.Name));
                }

                // Obtain the Level value.
                tempAttribNode = switchAttribs[TRACEMANAGEMENT_ATTRIB_LEVEL];
                if (tempAttribNode == null)
                {
                    throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, 
                        "The attribute {0} is not defined for the configured switch {1} of the config file. Please set the attribute.",
                        TRACEMANAGEMENT_ATTRIB_LEVEL, switchNode.Name));
                }
                levelStr = tempAttribNode.Value;
             
                // Levels are given as digits and compared as exact strings: "1" Error, "2"
                // Warning, "3" Information, "4" Verbose; anything else, such as "0", "5", "Error"
                // or " 3", becomes Off.
                newLevel = TraceLevel.Off;
                switch(levelStr)
                {
                    case "1":
                        newLevel = TraceLevel.Error;
                        break;
                    case "2":
                        newLevel = TraceLevel.Warning;
                        break;
                    case "3":
                        newLevel = TraceLevel.Information;
                        break;
                    case "4":
                        newLevel = TraceLevel.Verbose;
                        break;
                    default:
                        newLevel = TraceLevel.Off;
                        break;
                }

                // Grab the switch info and pass it back.
                settings.TraceTypeFilter.AddType(switchType, newLevel);

            }
            return settings;
        }

        #endregion
        /// <summary>
		/// This method is called when our configuration file
		/// has one or more changes.
		/// </summary>
		private void OnConfigChanged(object sender, FileSystemEventArgs e)
		{
            // Disable our notification until we're done
            try
            {
                // Raising is switched off so further change notices from the same save do not
                // start a second reload while this one runs; the finally block turns it back on
                // even after an early return.
                _watcher.EnableRaisingEvents = false;

                // This goes back through the configuration system to Create, which returns the
                // static manager, so the running instance is the one updated.
                TraceManager mgr = 
                    ConfigurationSettings.GetConfig(_sectionRootNodeName) as TraceManager;

                if (mgr == null) return;
                TraceSettings settings = null;

                // A reload that fails for any reason, such as a half-written file or a missing
                // attribute, is dropped and the current settings stay in force.
                try
                {
                    settings = ReloadSettings(_sectionRootNodeName);
                }
                catch(System.Exception)
                {
                    settings = null;
                }

                if (settings == null) return;
                
                // The stop, assign, start order is required: the TraceSettings setter ignores new
                // settings while the manager is active, and only when inactive does it rebuild the
                // publisher workers, which StartWork then starts.
                mgr.EndWork();
                mgr.TraceSettings = settings;
                mgr.StartWork();
            }
            finally
            {
                _watcher.EnableRaisingEvents = true;
            }
		}

        private XmlDocument LoadXmlSettings()
        {
            XmlDocument configXmlDoc = null;
            FileStream fs = null;

            try
            {
                // Opening is retried because whatever saved the file may still hold it; up to 10
                // attempts, each preceded by a 100 ms pause, so about one second at most before
                // giving up.
                int nRetryTimes = 10;
                int nRetryCounter = 0;
                bool fLoaded = false;

                while (!fLoaded && nRetryCounter < nRetryTimes)
                {

                    try
                    {
                        nRetryCounter++;
 
                        // The pause comes before the first attempt too, giving the writer time to
                        // finish before the file is read.
                        Thread.Sleep(100);
						AppDomainSetup appDomainSetup = AppDomain.CurrentDomain.SetupInformation;
						String configFileName = appDomainSetup.ConfigurationFile;
                        // FileShare.Read lets other readers in but makes the open fail with an
                        // IOException while another process holds the file for writing, which is
                        // the case the loop retries.
                        fs = new FileStream( configFileName, FileMode.Open, FileAccess.Read, FileShare.Read );
                        fLoaded = true;

                    }
                    catch (IOException)
                    {
                        fLoaded = false;
                    }

                }

                // When every attempt fails the method returns null, which ReloadSettings turns
                // into a ConfigurationException.
                if (fLoaded)
                {
                    configXmlDoc = new XmlDocument( );
                    configXmlDoc.Load( fs );
                    fs.Close();
                    fs = null;
                }
            }
			catch( Exception )
			{
				// Any other failure, such as malformed XML, also yields null.
				configXmlDoc = null;
			}
			finally
			{
                if (fs != null) 
                {
                    fs.Close();
                    fs = null;
                }
			}
			return configXmlDoc;
        }

        private void WatchForConfigChanges()
        {
            AppDomainSetup appDomainSetup = AppDomain.CurrentDomain.SetupInformation;
            String configFileName = appDomainSetup.ConfigurationFile;
            FileInfo configFile = new FileInfo(configFileName);
            try
            {
                // The watcher observes the directory narrowed to the configuration file's name;
                // only last-write changes trigger OnConfigChanged, which runs on a thread-pool
                // thread.
                _watcher = new FileSystemWatcher(configFile.DirectoryName);
                _watcher.Filter = configFile.Name;
                _watcher.NotifyFilter = NotifyFilters.LastWrite;
                _watcher.Changed += new FileSystemEventHandler(OnConfigChanged);
                _watcher.EnableRaisingEvents = true;
            }
            catch(Exception e)
            {
                // Any setup failure, such as a missing directory, is rethrown as a
                // ConfigurationException with the original as its inner exception.
                throw new ConfigurationException("An error occurred while attempting to watch for file system changes.", e);
            }
        }

        /// <summary>
        /// Static so every handler instance returns the same manager; guarded by the lock in
        /// Create.
        /// </summary>
        private static TraceManager _manager = null;
        /// <summary>
        /// Held per handler instance; the Changed delegate keeps the creating handler, and with it
        /// _sectionRootNodeName, reachable.
        /// </summary>
        private FileSystemWatcher _watcher = null;
        /// <summary>
        /// Name of the section's root element as it appears in the configuration file, set on first
        /// creation and reused by every reload to find the manager and the section.
        /// </summary>
        private string _sectionRootNodeName = null;

        #region static declarations
        // These xml elements are also used in dynamic reconfiguration
		// so we can't define them in local block.
		private const string TRACEMANAGEMENT_ATTRIB_MODE = "mode";
        /// <summary>
        /// Used both on publisher elements, where it names the class to create, and on switch
        /// elements, where it names the traced type to filter.
        /// </summary>
        private const string TRACEMANAGEMENT_ATTRIB_TYPE = "type";
        private const string TRACEMANAGEMENT_ATTRIB_ASSEMBLY = "assembly";
        private const string TRACEMANAGEMENT_ATTRIB_LEVEL = "level";
        #endregion
    }

    #endregion
}
