using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using Briderix.Sockets;

namespace Briderix.Common
{
    /// <summary>
    /// A LicenseManager containing class that is used internally by
    /// other Briderix assemblies to validate a user's Developer License key.
    /// </summary>
    internal class LicenseManager
	{
		#region Member variables and constructor

        /// <summary>
        /// String that represents a trial license key.
        /// </summary>
		internal const string TrialType = "Trial";
        /// <summary>
        /// String that represents a runtime license key.
        /// </summary>
		internal const string RuntimeType = "Runtime";
        /// <summary>
        /// String that represents a runtime license key 
        /// for products that support Extended licensing.
        /// </summary>
		internal const string ExtendedRuntimeType = "ExtendedRuntime";

		/// <summary>
		/// Stores the Briderix Developer License key value
		/// </summary>
        internal static string RuntimeLicenseKey;

		/// <summary>
		/// Stores the time of the last runtime license check
		/// </summary>
        internal static long LastCheckTicks;

		//to track instances of library that run under LicenseContext.UsageMode.Designtime
		private static int designtimeInstanceCount = 0;

        private LicenseManager()
        {
            //no instantiation of this object is allowed
        }

		#endregion

        /// <summary>
        /// Main entry point for license checks.
        /// </summary>
        internal static void CheckLicense(Type componentType)
        {
            bool isWebServer = GetIsRunningOnWebServer();

            // Design-time use is never validated here; outside the LC process it returns without
            // checking. The web-server test keeps hosts it flags on the run-time path.
            if (System.ComponentModel.LicenseManager.UsageMode == LicenseUsageMode.Designtime && !isWebServer)
            {
                // In a process named LC, as the .NET license compiler runs, the key is saved into
                // the build's licenses, so later run-time lookups can find it.
                if (System.Diagnostics.Process.GetCurrentProcess().ProcessName.Equals("LC", StringComparison.OrdinalIgnoreCase))
                {
                    // The counter lets only the first design-time instance in this process save
                    // the key.
                    if (designtimeInstanceCount > 0) return;

                    // The console listener lets the trace message from
                    // GetAndMessageRuntimeLicenseKey reach the LC console output. It is removed
                    // again after the key is saved.
                    ConsoleTraceListener consoleTracelistener = new ConsoleTraceListener();
                    Trace.Listeners.Add(consoleTracelistener);

                    designtimeInstanceCount = designtimeInstanceCount + 1;
                    System.ComponentModel.LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(Placeholder), GetAndMessageRuntimeLicenseKey());

                    Trace.Listeners.Remove(consoleTracelistener);
                }

                return;
            }

            DateTime lastCheck = DateTime.Now;
            // 10,000,000 ticks per second times 86,400 seconds. LastCheckTicks starts at 0, so the
            // first call always checks.
            if (lastCheck.Ticks - LastCheckTicks < 864000000000) // 864,000,000,000 ticks in 24 hours
                return;

            // The key is cached in RuntimeLicenseKey, so after the first success no further lookup
            // is done.
            GetRuntimeLicenseKey();
            CheckRuntimeLicenseKey();
        }

        //Determines whether the library runs on a web server (or a host without an entry assembly)
        private static bool GetIsRunningOnWebServer()
        {
            // If any of these assemblies is loaded, the result is false, even when there is no
            // entry assembly.
            Assembly[] currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            //perform initial check for VS Web Server or additional assemblies
            for (int index = 0; index < currentAssemblies.Length; index++)
            {
                Assembly assembly = currentAssemblies[index];

                if (assembly.FullName.StartsWith("WebDev.WebHost", StringComparison.OrdinalIgnoreCase)
                        || assembly.FullName.StartsWith("App_Web", StringComparison.OrdinalIgnoreCase)
                        || assembly.FullName.StartsWith("App_Code", StringComparison.OrdinalIgnoreCase)
                        || assembly.FullName.StartsWith("App_Global", StringComparison.OrdinalIgnoreCase)
                        || assembly.FullName.StartsWith("System.Web.Services", StringComparison.OrdinalIgnoreCase)
                        || assembly.FullName.StartsWith("Microsoft.WindowsAzure.ServiceRuntime", StringComparison.OrdinalIgnoreCase)
                        || assembly.FullName.StartsWith("Microsoft.VisualStudio.QualityTools.", StringComparison.OrdinalIgnoreCase)
                        || assembly.FullName.StartsWith("NUnit.Core", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            try
            {
                // True only when there is no entry assembly or its lookup throws.
                if (Assembly.GetEntryAssembly() == null)
                    return true;
            }
            catch (Exception)
            {
                return true; //if evaluation fails assume we're on a webserver  
            }

            return false;
        }

		#region Get and Check runtime license key methods

        private static string FindInAppDomain()
        {
            Assembly assemblyInMemory = Assembly.GetEntryAssembly();

            // The entry assembly is tried first. Otherwise the first non-dynamic loaded assembly
            // with a saved key wins. The result is null when none has one.
            string key =
                (assemblyInMemory != null) ? System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey(typeof(Placeholder), assemblyInMemory) : null;
            if (key == null)
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; ++i)
                {
                    Assembly assemblyInfo = assemblies[i];
                    if (!assemblyInfo.IsDynamic)
                    {
                        key = System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey(typeof(Placeholder), assemblyInfo);
                        if (key != null)
                            break;
                    }
                }
            }
            return key;
        }

        /// <summary>
        /// Calls <see cref="FindInAppDomain"/> if <see cref="RuntimeLicenseKey"/> is <c>null</c>.
        /// If <see cref="FindInAppDomain"/> returns <c>null</c>, then calls 
        /// <see cref="GetRuntimeLicenseData"/> to obtain the runtime license of the executing
        /// assembly and returns the value of the <see cref="RuntimeLicenseData.RuntimeLicense"/> 
        /// property. Otherwise, returns the non-null return value of <see cref="FindInAppDomain"/>.
        /// </summary>
        /// <returns>The runtime license for the executing assembly of the current AppDomain.</returns>
        private static string GetRuntimeLicenseKey()
        {
            if (RuntimeLicenseKey == null)
                RuntimeLicenseKey = FindInAppDomain();
            // This fallback can start a trial and show the trial notice.
            if (RuntimeLicenseKey == null)
                RuntimeLicenseKey = GetRuntimeLicenseData().RuntimeLicense;
            return RuntimeLicenseKey;
        }

        /// <summary>
        /// If the currentLicense string parameter represents a valid trial license, 
        /// the method returns without throwing and exception. Otherwise, this call throws 
        /// a <see cref="BriderixLicenseException"/>.
        /// </summary>
        /// <param name="currentLicense">The license to validate.</param>
        internal static void ValidateTrialLicense(string currentLicense)
        {
            // A trial key has the form "TRIAL:" followed by an encrypted tick count. Anything else
            // is treated as a developer license. A null key throws here, so callers check for null
            // first.
            if (currentLicense.StartsWith("TRIAL:"))
            {
                //check to see if trial has expired
                long expirationDateLong = Convert.ToInt64(RuntimeLicenseData.Decrypt(currentLicense.Split(':')[1]));

                long currentDateLong = DateTime.Now.Ticks;
                
                // The trial is still valid at the exact expiration tick. Both values are
                // local-time ticks. A segment that does not decrypt to digits makes
                // Convert.ToInt64 throw.
                if (currentDateLong <= expirationDateLong) //current date has not passed expiration date
                    return;
                else
                    throw new BriderixLicenseException("Free 30-day trial license has expired.");
            }
            else //process developer license
                RuntimeLicense.VerifyRuntimeLicense(currentLicense);
        }

        internal static string GetRuntimeLicense()
        {
            return GetRuntimeLicenseData().RuntimeLicense;
        }

        #endregion

        /// <summary>
        /// Shows a message box through Reflection, so that the library
        /// does not depend on System.Windows.Forms directly.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="type"></param>
        private static void ShowMessageBox(string text, int type)
        {
            try
            {
                // Types are matched by simple name. If MessageBox is not found, the null type
                // throws, and that is swallowed below.
                Assembly myAssembly = Assembly.Load("System.Windows.Forms");

                Type msgBoxType = null;
                Type btnsType = null;
                Type iconType = null;
                Type[] myAssemblyTypes = myAssembly.GetTypes();
                for (int i = 0; i < myAssemblyTypes.Length; i++)
                {
                    Type t = myAssemblyTypes[i];
                    if (t.Name == "MessageBox")
                        msgBoxType = t;
                    else if (t.Name == "MessageBoxButtons")
                        btnsType = t;
                    else if (t.Name == "MessageBoxIcon")
                        iconType = t;
                }
                //get the prototype of the MessageBox.Show method
                MethodInfo mi = msgBoxType.GetMethod("Show", new System.Type[] { typeof(string), typeof(string), btnsType, iconType });

                // Buttons 0 is MessageBoxButtons.OK. The icon value comes from Message, and the
                // caption is the product name.
                if (mi != null)
                    mi.Invoke(null, new object[] { text, GetProductName(), 0, type });
            }
            catch (Exception)
            {
                //an exception in this method is not critical. Continue execution without notification.
            }
        }

        /// <summary>
        /// Displays a message as either a trace event or through a
        /// dialog box (MessageBox).
        /// </summary>
        /// <param name="message">
        /// Content of the message.
        /// </param>
        /// <param name="level">
        /// Level a the message. If trace.
        /// </param>
        /// <param name="showMessageBox">
        /// Set to <c>true</c> to indicate that this method should show a message box containing
        /// the message text.
        /// </param>
        public static void Message(string message, TraceLevel level, bool showMessageBox)
        {
            // Other levels, such as Verbose or Off, produce neither trace output nor a dialog.
            switch (level)
            {
                case TraceLevel.Error:
                    Trace.TraceError(message);
                    if (showMessageBox)
                        ShowMessageBox(message, 0x00000010);
                    break;
                case TraceLevel.Warning:
                    Trace.TraceWarning(message);
                    if (showMessageBox)
                        ShowMessageBox(message, 0x00000030);
                    break;
                case TraceLevel.Info:
                    Trace.TraceInformation(message);
                    if (showMessageBox)
                        ShowMessageBox(message, 0x00000040);
                    break;
            }
        }

        //gets or creates the runtime license data for this component (should be same over entire framework)
        internal static RuntimeLicenseData GetRuntimeLicenseData()
        {
            string licensePath = string.Empty;

            // With no license file found, a new trial is started and saved. The notice is shown
            // every time this branch runs.
            if (!RuntimeLicenseData.TryGetLicensePath(Assembly.GetExecutingAssembly(), ref licensePath))
            {
                RuntimeLicenseData lcData = new RuntimeLicenseData(Assembly.GetExecutingAssembly());
                lcData.StartTrial();
                lcData.SaveLicense();

                StringBuilder strWarn = new StringBuilder();

                strWarn.Append("Thank you for using " + GetProductName() + ". ");
                strWarn.Append("A free 30-day trial license has been activated and will expire in 30 days. ");
                strWarn.Append("Visit vendor.example to purchase a Developer License, or contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.");

                Message(strWarn.ToString(), TraceLevel.Info, true);

                return lcData;
            }

            try
            {
                return RuntimeLicenseData.LoadDeveloperLicense(Assembly.GetExecutingAssembly());
			}
            catch (Exception ex)
            {
                // Any load failure is wrapped, and the original is kept as the inner exception for
                // support.
                throw new BriderixLicenseException(
                    "There is a problem with your Developer License. Please contact support@vendor.example and provide this exception's inner exception.",
                    ex);
            }
        }

        //accesses and message a runtime licenseKey 
        private static string GetAndMessageRuntimeLicenseKey()
        {
            string licenseKey = GetRuntimeLicense();

            Message("Accessing Developer License: Runtime License key generated.",
                TraceLevel.Info, false);

            return licenseKey;
        }

		#region Unlicensed exception string and method

        /// <summary>
        /// Validates the runtime license key, throwing an unlicensed exception when it is missing or invalid.
        /// </summary>
        internal static void CheckRuntimeLicenseKey()
        {
            // A null key fails before validation. Otherwise, any validation error is rethrown with
            // the original as its inner exception.
            if (RuntimeLicenseKey == null)
            {
                StringBuilder strEx = new StringBuilder();

                strEx.Append("No runtime license found. ");
                strEx.Append("Please refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance.");

                throw new BriderixLicenseException(strEx.ToString());
            }
            try
            {
                ValidateTrialLicense(RuntimeLicenseKey);
            }
            catch (Exception ex)
            {
                throw new BriderixLicenseException("Runtime license check failed.", ex);
            }

            DateTime checkTime = DateTime.Now;

            // The time is recorded only after a successful validation, so a failed check is
            // repeated on every call.
            LastCheckTicks = checkTime.Ticks;
        }

		#endregion

        #region Get static string methods

        internal static string GetProductName()
        {
            // The assembly must carry an AssemblyProductAttribute. Without it the cast yields null
            // and reading Product throws.
            return ((AssemblyProductAttribute)
                (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                typeof(AssemblyProductAttribute)))).Product;
        }

        internal static string GetProductCodeWithVersion()
        {
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            return GetProductCode() + '-' + ver.Major.ToString() + '.' + ver.Minor.ToString();
        }

        internal static string GetProductNameWithVersion()
        {
			Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            return GetProductName() + ' ' + ver.Major.ToString() + '.' + ver.Minor.ToString();
        }

        internal static string GetAssemblyPath(Assembly assembly)
        {
            // An assembly with an empty Location, such as one loaded from bytes, makes the Uri
            // constructor throw.
            return new Uri(assembly.Location).LocalPath;
        }

        internal static string GetProductCode()
        {
            // The assembly must carry a ProductCodeAttribute. Without it, reading ProductCode
            // throws.
            return ((ProductCodeAttribute)(Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                typeof(ProductCodeAttribute)))).ProductCode;
        }

        #endregion
    }
}
