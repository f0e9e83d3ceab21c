/*
 * Decides whether the library may run, by obtaining a license key string and checking it against
 * the current product code, version, process and loaded assemblies.
 * ValidateCallingApplicationLicenseStatus is the entry point. Under the license compiler at design
 * time it saves a generated key into the license context. At run time it finds a key in this
 * order: a static cache, a .lic file beside the assembly, the design-time context, or a newly
 * generated key that is also written to disk. It then checks that key with LoadLicenseKey. The
 * cached key and the last-success timestamp are static, so every caller in the process shares
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using QuateTec;

namespace Briderix.Common {
    #region LicenseManager

    /// <summary>
    /// LicenseManager
    /// </summary>
    internal class LicenseManager {
        #region Constants

        /// <summary>
        /// The three prefixes form the part before the first colon of every key, and LoadLicenseKey
        /// switches on that part exactly. "ExtendedRuntime" does not start with "Runtime", so the
        /// StartsWith checks below keep the two kinds apart.
        /// </summary>
        internal const string DefaultTrialKeyPrefix = "Trial";
        internal const string DefaultRuntimeKeyPrefix = "Runtime";
        internal const string ExtendedRuntimeKeyPrefix = "ExtendedRuntime";

        #endregion

        #region Static Members

        /// <summary>
        /// Once set, this key is reused for the rest of the process; nothing here sets it back to
        /// null after GetCurrentLicenseKeyAtRuntime returns.
        /// </summary>
        internal static string _cachedLicenseKey = null;
        /// <summary>
        /// Holds ticks of the last successful Validate; starting at 0 makes the first runtime call
        /// always validate.
        /// </summary>
        internal static long _lastValidationTimestamp = 0;
        /// <summary>
        /// Counts design-time key generations in the lc process, so that only the first call there
        /// does the work.
        /// </summary>
        private static int _traceStarted = 0;

        /// <summary>
        /// Private so that the class cannot be created; every member is static.
        /// </summary>
        private LicenseManager() {
        }

        /// <summary>
        /// The common logic to check the current status of the license.
        /// </summary>
        /// <param name="type">
        /// The runtime type of the class or component whose license check is being performed.
        /// </param>
        internal static void ValidateCallingApplicationLicenseStatus(Type type) {
            switch (System.ComponentModel.LicenseManager.UsageMode){
            case LicenseUsageMode.Designtime:
                // Only the process named lc (the license compiler that reads licenses.licx) saves
                // a key; other design-time hosts fall through to the break and are not checked.
                if (Process.GetCurrentProcess().ProcessName.Equals("lc", StringComparison.OrdinalIgnoreCase)){
                    if (_traceStarted > 0){
                        return;
                    }
                    // The console listener is attached only while the key is generated, so the
                    // Info message from GenerateDesigntimeKey reaches the compiler's console
                    // output.
                    TraceListener listener = new ConsoleTraceListener();
                    int i;
                    i = Trace.Listeners.Add(listener);

                    _traceStarted++;
                    // GenerateDesigntimeKey passes an empty process name, so this saved key
                    // matters mainly for its prefix; GetCurrentLicenseKeyFromDesigntimeHost
                    // rebuilds Runtime and ExtendedRuntime keys from it.
                    System.ComponentModel.LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(BriderixLicense), GenerateDesigntimeKey());

                    Trace.Listeners.Remove(listener);

                    return;
                }
                break;
            default:
            case LicenseUsageMode.Runtime:
                // After the first validation, the timestamp is cached and the runtime license is only
                // validated again if the cached result is more than 10 days old.
                DateTime now = DateTime.Now;
                // For example, after a success on day 0, a call on day 9 returns here and a call
                // on day 11 validates again. A failed Validate leaves the timestamp unchanged, so
                // the next call checks again.
                if (now.Ticks - _lastValidationTimestamp < new TimeSpan(10, 0, 0, 0).Ticks) {
                    return;
                }

                // The returned key is ignored here because the method stores it in
                // _cachedLicenseKey, which Validate reads.
                GetCurrentLicenseKeyAtRuntime();
                Validate();

                break;
            }            
        }

        /// <summary>
        /// Returns the current license key information from the current License Context,
        /// using the entry assembly or any assembly loaded in the current AppDomain.
        /// </summary>
        private static string GetCurrentLicenseKeyFromDesigntimeHost() {
            // attempt to get the license from the entry assembly, or any assembly in the current AppDomain
            Assembly assemblyWithLicense = Assembly.GetEntryAssembly();
            string licenseKeyValue = null;

            // The entry assembly is tried first; it can be null, for example under some hosts, in
            // which case the scan below starts directly.
            if (assemblyWithLicense != null)
                licenseKeyValue = System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey(typeof(BriderixLicense), assemblyWithLicense);
            
            if (licenseKeyValue == null) {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    // Dynamic assemblies are skipped because they have no file from which a saved
                    // key could be read.
                    if (!assembly.IsDynamic) {
                        licenseKeyValue = System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey(typeof(BriderixLicense), assembly);
                        if (licenseKeyValue != null) {
                            assemblyWithLicense = assembly;
                            break;
                        }
                    }
                }
            }         

            if (licenseKeyValue != null) {
                // A trial key is returned unchanged, because it carries its expiry rather than a
                // process or assembly name.
                if (licenseKeyValue.StartsWith(DefaultTrialKeyPrefix))
                    return licenseKeyValue;
                else if (licenseKeyValue.StartsWith(DefaultRuntimeKeyPrefix))
                    return "Runtime:" + DevLicense.EncryptText(DevelopmentPlatformInfo + ":" + Process.GetCurrentProcess().ProcessName);
                else
                    return "ExtendedRuntime:" + DevLicense.EncryptText(DevelopmentPlatformInfo + ":" + assemblyWithLicense.GetName().Name);
            }
            
            // Null tells GetCurrentLicenseKeyAtRuntime to fall through to generating a new key.
            return null;
        }

        /// <summary>
        /// Determines the runtime license key, using (in order) the cached key, the .lic file beside
        /// the assembly, the design-time license context, and finally a newly generated runtime key.
        /// </summary>
        /// <returns>the runtime license key for the application</returns>
        private static string GetCurrentLicenseKeyAtRuntime() {
            string resultKeyText = string.Empty;

            if (_cachedLicenseKey == null) {
                // When a developer license is present, a key read from the .lic file must pass
                // LoadLicenseKey now, and trial keys are dropped. Either way, the later steps then
                // build a fresh key, which reflects the current developer license.
                if (DevLicense.GetLicense(Assembly.GetExecutingAssembly(), ref resultKeyText)) {
                    _cachedLicenseKey = GetRuntimeLicenseFromSharedData();
                    if (_cachedLicenseKey != null) {
                        if (_cachedLicenseKey.StartsWith(DefaultTrialKeyPrefix))
                            _cachedLicenseKey = null;
                        else {
                            try {
                                LoadLicenseKey(DevelopmentPlatformInfo, _cachedLicenseKey);
                            }
                            catch {
                                // Any check failure discards the file's key instead of throwing,
                                // so the key is regenerated rather than the application failing
                                // here.
                                _cachedLicenseKey = null;
                            }
                        }
                    }
                }
                else {
                    // Without a developer license, the file's key is taken unchecked; Validate
                    // checks it afterwards and throws if it fails.
                    _cachedLicenseKey = GetRuntimeLicenseFromSharedData();
                }
            }

            if (_cachedLicenseKey == null)
                _cachedLicenseKey = GetCurrentLicenseKeyFromDesigntimeHost();

            if (_cachedLicenseKey == null)
                _cachedLicenseKey = GenerateRuntimeKey();

            return _cachedLicenseKey;
        }

        /// <summary>
        /// Gets the runtime license from shared data.
        /// </summary>
        private static string GetRuntimeLicenseFromSharedData() {
            // Example: C:\app\Lib.dll gives C:\app\Lib.lic, and if that is missing,
            // C:\app\Lib.Trial.lic.
            FileInfo codeBaseFileInfo = new FileInfo(LicenseManager.GetFilePathFromUri(Assembly.GetExecutingAssembly()));

            string licenseFileName = codeBaseFileInfo.FullName.Replace(".dll", ".lic");
            if (!File.Exists(licenseFileName))
                licenseFileName = codeBaseFileInfo.FullName.Replace(".dll", ".Trial.lic");
            if (File.Exists(licenseFileName)) {
                using (StreamReader reader = File.OpenText(licenseFileName)) {
                    // Only the first line is the key; GenerateRuntimeKey writes the key there and
                    // explanatory text below it. An empty file yields null.
                    String line = reader.ReadLine();
                    reader.Close();
                    return line;
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the string-represented license key with the given product code, checking for the
        /// version previously saved for the application.
        /// </summary>
        /// <param name="productCode">the product code (with version) for the particular briderix product/version</param>
        /// <param name="runtimeLicenseKey">the runtime license key that is being loaded</param>
        internal static void LoadLicenseKey(string productCode, string runtimeLicenseKey) {
            // Segment 0 is the prefix and segment 1 the encrypted payload. A key with no colon and
            // a known prefix fails at keypartSegments[1] with an index exception rather than a
            // license exception.
            string[] keypartSegments = runtimeLicenseKey.Split(new char[] { ':' });

            switch (keypartSegments[0])
            {
                case DefaultTrialKeyPrefix:
                    {
                        // The decrypted trial payload must be a tick count; text that does not
                        // parse makes Convert.ToInt64 throw.
                        long trialExpirationTicks = Convert.ToInt64(DevLicense.DecryptText(keypartSegments[1]));
                        DateTime now = DateTime.Now;
                        if (now.Ticks > trialExpirationTicks)
                            throw new BriderixLicenseException("Free 30-day trial license has expired.");
                    }
                    break;

                case DefaultRuntimeKeyPrefix:
                    {
                        string processName = Process.GetCurrentProcess().ProcessName;
                        // The decrypted payload has the form productCode:processName, for example
                        // "ABC-2.5:MyApp" when DevelopmentPlatformInfo is "ABC-2.5"; any further
                        // colon-separated parts are ignored.
                        string[] licenseSegments = DevLicense.DecryptText(keypartSegments[1]).Split(new char[] { ':' });
                        string licensedProductCode = licenseSegments[0];
                        string licensedProcessName = licenseSegments[1];

                        // Both comparisons are exact and case-sensitive, so a key made for another
                        // minor version, or for a process with a different name, is rejected.
                        if (productCode != licensedProductCode)
                            throw new BriderixLicenseException("Assembly product code/version <" + productCode + "> does not match provided runtimeLicense <" + licensedProductCode + ">.");
                        if (processName != licensedProcessName)
                            throw new BriderixLicenseException("Entry Assembly <" + processName + "> does not match provided runtimeLicense <" + licensedProcessName + ">. An Extended Distribution License may be required.");

                        break;
                    }

                case ExtendedRuntimeKeyPrefix:
                    {
                        string[] licenseSegments = DevLicense.DecryptText(keypartSegments[1]).Split(new char[] { ':' });
                        string licensedProductCode = licenseSegments[0];
                        string licenseAssemblyName = licenseSegments[1];
                        if (productCode != licensedProductCode)
                            throw new BriderixLicenseException("Assembly product code/version <" + productCode + "> does not match provided runtimeLicense <" + licensedProductCode + ">.");

                        // The extended key names an assembly rather than a process: any loaded
                        // assembly whose simple name matches is accepted.
                        Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                        for (int i = 0; i < loadedAssemblies.Length; i++) {
                            if (loadedAssemblies[i].GetName().Name == licenseAssemblyName)
                                return;
                        }
                        throw new BriderixLicenseException("Licensed assembly <" + licenseAssemblyName + "> not found in application.");
                    }
                default:
                    throw new BriderixLicenseException("Provided runtimeLicense <" + runtimeLicenseKey + "> is not in the proper format.");
            }
        }

        internal static string GetKeyWith(string processName) {
            DevLicense license = LoadLicense();

            // An empty ProductKey means no purchased license, so a trial key is built from the
            // trial code, with no further encryption here.
            if (string.IsNullOrEmpty(license.ProductKey))
                return DefaultTrialKeyPrefix + ":" + license.TrialExpirationCode;
            else if (license.IsExtendedDistributionLicense()) {
                // Only the extended branch uses processName; the plain runtime key always encodes
                // the current process name, whatever is passed in.
                return ExtendedRuntimeKeyPrefix + ":" + DevLicense.EncryptText(DevelopmentPlatformInfo + ":" + processName);
            }
            else
                return DefaultRuntimeKeyPrefix + ":" + DevLicense.EncryptText(DevelopmentPlatformInfo + ":" + Process.GetCurrentProcess().ProcessName);            
        }

        private static string GenerateRuntimeKey() {
            return GenerateRuntimeKey(Process.GetCurrentProcess().ProcessName);
        }

        internal static string GenerateRuntimeKey(string processName) {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            FileInfo codeBaseFileInfo = new FileInfo(LicenseManager.GetFilePathFromUri(executingAssembly));
            string newRuntimeKey = GetKeyWith(processName);

            string licenseFileName;
            // Trial and paid keys go to different files, matching the two names that
            // GetRuntimeLicenseFromSharedData looks for.
            if (newRuntimeKey.StartsWith(DefaultTrialKeyPrefix))
                licenseFileName = codeBaseFileInfo.FullName.Replace(".dll", ".Trial.lic");
            else
                licenseFileName = codeBaseFileInfo.FullName.Replace(".dll", ".lic");

            // Example: for an assembly named Lib this is "nuget/packages/lib" (with the platform's
            // separator), matched against the full .lic path.
            string nugetPackagePath = "nuget" + Path.DirectorySeparatorChar + "packages" + Path.DirectorySeparatorChar + executingAssembly.GetName().Name.ToLower();
            if (!licenseFileName.Contains(nugetPackagePath)) { // don't write license file when running from nuget-downloaded source
                // File.Create overwrites an existing file, so a stale key at this path is replaced
                // by the new one.
                using (FileStream fileStream = File.Create(licenseFileName))
                using (StreamWriter writer = new StreamWriter(fileStream)) {
                    writer.WriteLine(newRuntimeKey);
                    writer.WriteLine();
                    writer.WriteLine(GetProductNameAndVersion() + " is licensed for use and distribution with assembly " + processName);
                    if (newRuntimeKey.StartsWith(DefaultTrialKeyPrefix)) {
                        writer.WriteLine();
                        // LoadLicense runs a second time here only to read the trial expiry date
                        // for the notice.
                        writer.WriteLine("IMPORTANT: This is a trial license that will expire on " + LoadLicense().TrialExpirationDate.ToString());
                    }
                    writer.WriteLine();
                    writer.WriteLine("This runtime license file must be deployed with your application and Briderix.*.dll binaries.");
                    writer.WriteLine("Alternatively, use Briderix.*.License.Set(<top line>) and this file is not needed.");
                }
            }

            return newRuntimeKey;
        }

        /// <summary>
        /// Displays the message in a Windows Forms message box, loaded by reflection.
        /// Any failure to show the message box is ignored.
        /// </summary>
        /// <param name="message">the text to display</param>
        /// <param name="icon">the message box icon value</param>
        private static void DisplayMessageBox(string message, int icon) {
            try {
                Assembly formsAssembly = Assembly.Load("System.Windows.Forms");
                Type buttonsType = null;
                Type iconType = null;
                Type messageBoxType = null;
                // The types are found by simple name, so no compile-time reference to Windows
                // Forms is needed.
                foreach (Type formsType in formsAssembly.GetTypes()) {
                    if (formsType.Name == "MessageBox")
                        messageBoxType = formsType;
                    else if (formsType.Name == "MessageBoxButtons")
                        buttonsType = formsType;
                    else if (formsType.Name == "MessageBoxIcon")
                        iconType = formsType;
                }

                // Any failure, including a missing MessageBox type or an assembly that cannot be
                // loaded, ends in the empty catch, so showing the message never throws to the
                // caller.
                MethodInfo showMethod = messageBoxType.GetMethod("Show", new Type[] { typeof(string), typeof(string), buttonsType, iconType });
                if (showMethod != null)
                    showMethod.Invoke(null, new object[] { message, GetProductNameOnly(), 0, icon });
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Writes the message to the Trace output at the given level, and optionally
        /// displays it in a message box.
        /// </summary>
        /// <param name="message">the message text</param>
        /// <param name="level">the trace level of the message</param>
        /// <param name="showMessageBox">true to also display the message in a message box</param>
        public static void Message(string message, TraceLevel level, bool showMessageBox) {
            // Verbose and Off levels fall to the default and produce neither trace output nor a
            // message box.
            switch (level) {
            case TraceLevel.Error:
                Trace.TraceError(message);

                if (showMessageBox)
                    DisplayMessageBox(message, 16);
                break;

            case TraceLevel.Warning:
                Trace.TraceWarning(message);

                if (showMessageBox)
                    DisplayMessageBox(message, 48);
                break;

            case TraceLevel.Info:
                Trace.TraceInformation(message);

                if (showMessageBox)
                    DisplayMessageBox(message, 64);
                break;

            default:
                break;
            }
        }

        internal static DevLicense LoadLicense() {
            string licenseText = string.Empty;

            // GetLicense returning false means no developer license is stored yet. A new one is
            // created, a key and user are stored, and the trial notice is shown.
            if (!DevLicense.GetLicense(Assembly.GetExecutingAssembly(), ref licenseText)) {
                DevLicense newLicense = new DevLicense(Assembly.GetExecutingAssembly());
                newLicense.GenerateAndSavePrivateKey();
                newLicense.CreateBriderixUser();

                StringBuilder message = new StringBuilder();
                message.Append("Thank you for using " + GetProductNameOnly() + ". ");
                message.Append("A free 30-day trial license has been activated and will expire in 30 days. ");
                message.Append("Visit vendor.example to purchase a Developer License, or contact Briderix at support@vendor.example, sales@vendor.example or 555-0100.");

                Message(message.ToString(), TraceLevel.Info, true);

                return newLicense;
            }

            try {
                return DevLicense.Deserialize(Assembly.GetExecutingAssembly());
            }
            catch (Exception ex) {
                // The original deserialization error is kept as the inner exception for diagnosis.
                throw new BriderixLicenseException("There is a problem with your Developer License. Please contact support@vendor.example and provide this exception's inner exception.", ex);
            }
        }

        private static string GenerateDesigntimeKey() {
            // An empty process name is passed because no application process is known at design
            // time.
            string key = GetKeyWith("");
            Message("Accessing Developer License: Runtime License key (" + key + ") generated.", TraceLevel.Info, false);
            return key;
        }

        private static void Validate() {
            // A null key is reported with instructions to create one.
            if (_cachedLicenseKey == null) {
                StringBuilder exceptionMessage = new StringBuilder();
                exceptionMessage.Append("No runtime license found. Call License.Create() or use licenses.licx to trigger the creation of a runtime license.");
                exceptionMessage.Append(" Refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance.");

                throw new BriderixLicenseException(exceptionMessage.ToString());
            }
            else {
                try {
                    // Every check failure is wrapped in one exception type, and the timestamp
                    // below is updated only when this succeeds.
                    LoadLicenseKey(DevelopmentPlatformInfo, _cachedLicenseKey);
                }
                catch (Exception ex) {
                    throw new BriderixLicenseException("Runtime license check failed.", ex);
                }
            }
            _lastValidationTimestamp = DateTime.Now.Ticks;
        }

        internal static string GetProductNameOnly() {
            // If the assembly has no AssemblyProductAttribute, the cast yields null and reading
            // Product throws.
            AssemblyProductAttribute attribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
            return attribute.Product;
        }

        internal static string DevelopmentPlatformInfo {
            get {
                Version executingVersion = Assembly.GetExecutingAssembly().GetName().Version;
                return GetProductCode() + "-" + executingVersion.Major.ToString() + "." + executingVersion.Minor.ToString();
            }
        }

        internal static string GetProductNameAndVersion() {
            Version executingVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return GetProductNameOnly() + " " + executingVersion.Major.ToString() + "." + executingVersion.Minor.ToString();
        }

        internal static string GetFilePathFromUri(Assembly executingAssembly) {
            // Converts the assembly's Location to a local file path, which both .lic file names
            // are derived from.
            return new Uri(executingAssembly.Location).LocalPath;
        }

        internal static string GetProductCode() {
            // Like GetProductNameOnly, this throws if the attribute is absent.
            ProductCodeAttribute attribute = (ProductCodeAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(ProductCodeAttribute));
            return attribute.ProductCode;
        }

        #endregion
    }

    #endregion
}
