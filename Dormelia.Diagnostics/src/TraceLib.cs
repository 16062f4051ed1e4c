/*
 * Gives application code one static entry point for tracing. Every Write overload funnels into
 * BuildMsgAndWrite, which wraps the body, category, level and optional extra information in a
 * TraceMessage, then stamps it with the calling type and method, machine, identity and app domain
 * names. InternalWrite then fetches the shared TraceManager through the "traceManagement"
 * configuration section and queues the message there, so publishing happens later on other
 * threads. Failures along this path are written to System.Diagnostics.Trace instead of reaching
 * the caller. TraceEventArgs simply carries one TraceMessage.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using System.Collections.Specialized;
using System.Threading;
using System.Reflection;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Resources;
using System.Globalization;

namespace Dormelia.Diagnostics
{
    #region Agent

	/// <summary>
	/// This class wraps a facade around the actual tracing framework writing code. The
	/// encapsulated class acts as a standardized faciliator for writing traces as well
	/// as arbiter on whether to write the traces.
	/// </summary>
	public sealed class TraceAgent
	{
		/// <summary>
		/// Constructs a new instance of this class.
		/// </summary>
		private TraceAgent() {}
        
        #region Publish Methods

        /// <summary>
        /// Writes the respective parameters into a traceMg object and sends write this
        /// to TraceManager.
        /// </summary>
        public static void Write(TraceLevel level, System.Exception ex)
        {
            // ex.ToString() runs before BuildMsgAndWrite's try block, so a null exception throws
            // NullReferenceException to the caller; the same holds for every overload taking an
            // exception.
            BuildMsgAndWrite(level, ex.ToString(), "", null, 0);
        }

        public static void Write(TraceLevel level, System.Exception ex, string category)
        {
            BuildMsgAndWrite(level, ex.ToString(), category, null, 0);
        }

        public static void Write(TraceLevel level, System.Exception ex, string category, NameValueCollection additionalInfo)
        {	
            BuildMsgAndWrite(level, ex.ToString(), category, additionalInfo, 0);
        }

        public static void Write(TraceLevel level, string body)
        {
            BuildMsgAndWrite(level, body, "", null, 0);
        }

        public static void Write(TraceLevel level, string body, string category)
        {
            BuildMsgAndWrite(level, body, category, null, 0);
        }

        public static void Write(TraceLevel level, string body, NameValueCollection additionalInfo)
        {	
            BuildMsgAndWrite(level, body, "", additionalInfo, 0);
        }

        public static void Write(TraceLevel level, string body, string category, NameValueCollection additionalInfo)
        {	
            BuildMsgAndWrite(level, body, category, additionalInfo, 0);
        }

        public static void Write(System.Exception ex, TraceLevel level)
        {
            BuildMsgAndWrite(level, ex.ToString(), "", null, 0);
        }

        public static void Write(System.Exception ex, TraceLevel level, string category)
        {
            BuildMsgAndWrite(level, ex.ToString(), category, null, 0);
        }

        public static void Write(System.Exception ex, TraceLevel level, string category, NameValueCollection additionalInfo)
        {	
            BuildMsgAndWrite(level, ex.ToString(), category, additionalInfo, 0);
        }

        public static void Write(string body, TraceLevel level)
        {
            BuildMsgAndWrite(level, body, "", null, 0);
        }

        public static void Write(string body, TraceLevel level, string category)
        {
            BuildMsgAndWrite(level, body, category, null, 0);
        }

        public static void Write(string body, TraceLevel level, string category, NameValueCollection additionalInfo)
        {	
            BuildMsgAndWrite(level, body, category, additionalInfo, 0);
        }

        /// <summary>
        /// stackFrames moves the recorded caller further up the stack for callers that wrap
        /// TraceAgent in their own helper; for example a value of 1 records the method that called
        /// that helper.
        /// </summary>
        public static void Write(string body, TraceLevel level, string category, NameValueCollection additionalInfo, int stackFrames)
        {	
            BuildMsgAndWrite(level, body, category, additionalInfo, stackFrames);
        }

        public static void Write(TraceMessage traceMsg)
        {
            // A prebuilt message skips InitializeEnvironmentInformation, so its type, method and
            // identity fields stay as the caller set them.
            if (traceMsg == null) return;
            InternalWrite(traceMsg);
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Builds, enriches and queues one message; any exception, including one raised while
        /// reading a fallback resource text, goes to Trace.WriteLine instead of the caller.
        /// </summary>
        private static void BuildMsgAndWrite(TraceLevel level, string body, 
            string category, NameValueCollection additionalInfo, 
            int additionalStackFrames)
        {
            try
            {
                TraceMessage traceMsg = new TraceMessage(body, category, level);
            
                // When additionalInfo is null the message keeps whatever AdditionalInformation its
                // constructor gave it.
                if (additionalInfo != null)
                {
                    traceMsg.AdditionalInformation = additionalInfo;
                }

                InitializeEnvironmentInformation(ref traceMsg, additionalStackFrames);
                InternalWrite(traceMsg);
            }
            catch (System.Exception ex)
            {
                // If any exception occurs, we do not wish to throw exceptional 
                // conditions. Simply, write to windows tracing framework.
                Trace.WriteLine(ex);
            }
		}

        private static void InternalWrite(TraceMessage traceMsg)
        {
            try
            {
                if (traceMsg == null) return;
                
                // Get the handle to the trace manager.
                TraceManager mgr = 
                    ConfigurationSettings.GetConfig(TRACEMANAGEMENT_CONFIG_SECTION) as TraceManager;
                // Write only queues the message and returns. A missing section leaves mgr null,
                // and the exception this call then throws is caught below, so the message is
                // dropped rather than reaching the caller.
                mgr.Write(traceMsg);
            }
            catch (System.Exception ex)
            {
                // If any exception occurs, we do not wish to throw exceptional 
                // conditions. Simply, write to windows tracing framework.
                Trace.WriteLine(ex);
            }
        }

        #region Set Environment Information

        private static void InitializeEnvironmentInformation(ref TraceMessage traceMsg, int additionalStackFrames)
        {
            int defaultFrameLevel = DEFAULT_STACK_FRAME_LEVEL;

            if (traceMsg == null) return;

            // Determine the current stack frame and the type name
            try
            {
                // A StackTrace built without arguments starts at this method, so frame 0 is
                // InitializeEnvironmentInformation, 1 BuildMsgAndWrite, 2 the public Write
                // overload and 3 the application method that called it.
                StackTrace st = new StackTrace();

                if (additionalStackFrames <= 0)
                {
                    defaultFrameLevel = DEFAULT_STACK_FRAME_LEVEL;
                }
                else
                {
                    defaultFrameLevel = DEFAULT_STACK_FRAME_LEVEL + additionalStackFrames;
                }

                // Falls back to the default level when the requested frame lies beyond the stack;
                // for example stackFrames 5 gives level 8, and with only 6 frames the code reads
                // frame 3 instead.
                if(defaultFrameLevel >= st.FrameCount)
                {
                    defaultFrameLevel = DEFAULT_STACK_FRAME_LEVEL;
                }

                StackFrame sf = st.GetFrame(defaultFrameLevel);
                MethodBase mb = sf.GetMethod();
                // This type name is what the manager's filter thread later matches against the
                // configured type switches.
                traceMsg.TypeName = mb.DeclaringType.FullName;
                traceMsg.MethodName = mb.ToString();
            }
            catch 
            { 
                // Any failure while walking the stack, including a null frame or declaring type,
                // replaces both names with the resource text, so the message is still sent.
                traceMsg.TypeName = 
                    _resourceManager.GetString("RES_INFOACCESS_EXCEPTION", CultureInfo.InvariantCulture); 
                traceMsg.MethodName = 
                    _resourceManager.GetString("RES_INFOACCESS_EXCEPTION", CultureInfo.InvariantCulture); 
            }

            // Determine Current Machine Name
            try
            {
                // Each environment value is read in its own try so one failure only replaces that
                // field: a SecurityException gets the permission-denied text, any other exception
                // the generic access text.
                traceMsg.MachineName = Environment.MachineName;
            }
            catch (System.Security.SecurityException) 
            { 
                traceMsg.MachineName = 
                    _resourceManager.GetString("RES_PERMISSION_DENIED", CultureInfo.InvariantCulture); 
            }
            catch 
            { 
                traceMsg.MachineName = 
                    _resourceManager.GetString("RES_INFOACCESS_EXCEPTION", CultureInfo.InvariantCulture); 
            }

            // Determine Current Thread Identity Name
            try
            {
                // Name of the thread's principal, which can differ from the process's Windows
                // identity read next.
                traceMsg.ThreadIdentityName = Thread.CurrentPrincipal.Identity.Name;
            }
            catch (System.Security.SecurityException) 
            { 
                traceMsg.ThreadIdentityName = 
                    _resourceManager.GetString("RES_PERMISSION_DENIED", CultureInfo.InvariantCulture); 
            }
            catch 
            { 
                traceMsg.ThreadIdentityName = 
                    _resourceManager.GetString("RES_INFOACCESS_EXCEPTION", CultureInfo.InvariantCulture); 
            }

            // Determine Current Windows Identity Name
            try
            {
                // The identity handle is disposed as soon as its name has been copied.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    traceMsg.WindowsIdentityName = identity.Name;
                }
            }
            catch (System.Security.SecurityException) 
            { 
                traceMsg.WindowsIdentityName = 
                    _resourceManager.GetString("RES_PERMISSION_DENIED", CultureInfo.InvariantCulture); 
            }
            catch 
            { 
                traceMsg.WindowsIdentityName = 
                    _resourceManager.GetString("RES_INFOACCESS_EXCEPTION", CultureInfo.InvariantCulture); 
            }

            // Determine Current App Domain Name
            try
            {
                traceMsg.AppDomainName = AppDomain.CurrentDomain.FriendlyName;
            }
            catch (System.Security.SecurityException) 
            { 
                traceMsg.AppDomainName = 
                    _resourceManager.GetString("RES_PERMISSION_DENIED", CultureInfo.InvariantCulture); 
            }
            catch 
            { 
                traceMsg.AppDomainName = 
                    _resourceManager.GetString("RES_INFOACCESS_EXCEPTION", CultureInfo.InvariantCulture); 
            }
        }

        #endregion

        #endregion

        #region Private Variables

        /// <summary>
        /// Texts are looked up under the base name "Dormelia.Diagnostics.TraceTexts" in the
        /// assembly that declares TraceAgent; only the fallback values in
        /// InitializeEnvironmentInformation use them.
        /// </summary>
        private static ResourceManager _resourceManager = 
            new ResourceManager(typeof(TraceAgent).Namespace + ".TraceTexts",
            Assembly.GetAssembly(typeof(TraceAgent)));

        /// <summary>
        /// Must match the section name under which TraceManagementSectionHandler is registered in
        /// the configuration file, or GetConfig yields no manager.
        /// </summary>
        private const string TRACEMANAGEMENT_CONFIG_SECTION = "traceManagement";
        /// <summary>
        /// This is the number of library frames between the application caller and the StackTrace
        /// taken in InitializeEnvironmentInformation. Adding or removing a call layer in that chain
        /// requires changing this value.
        /// </summary>
        private const int DEFAULT_STACK_FRAME_LEVEL = 3;

        #endregion
    }
    #endregion

    #region TraceEventArgs

    /// <summary>
    /// Event data carrying one TraceMessage; Message stays null when built with the parameterless
    /// constructor.
    /// </summary>
    [Serializable]
    public class TraceEventArgs : System.EventArgs
    {
        public TraceEventArgs() {}
        public TraceEventArgs(TraceMessage traceMsg)
        {
            _traceMsg = traceMsg;
        }

        public TraceMessage Message
        {
            get { return _traceMsg; }
            set { _traceMsg = value; }
        }

        private TraceMessage _traceMsg = null;
    }

    #endregion

}
