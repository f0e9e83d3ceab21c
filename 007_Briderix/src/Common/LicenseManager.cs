/*
 * Enforces the product's licensing: it finds a runtime license key, starts and saves a trial when
 * none exists, and validates the key, rejecting it with BriderixLicenseException. ValidateLicense
 * is the entry point. At design time it either returns at once or, in a process named lc, saves a
 * key into the license context. Otherwise GetRuntimeLicenseString fills the shared static cache
 * and CheckRuntimeLicense validates it. A successful check is then skipped for one day through
 * LastCheckTicks. Two assembly-level attributes carry the product code and purchase URL.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics;
using Briderix.Telnet;

namespace Briderix.Common
{
	internal class LicenseManager
	{

		#region constants

		internal const string TrialLicenseType = "Trial";

		internal const string RuntimeLicenseType = "Runtime";

		internal const string ExtendedRuntimeLicenseType = "ExtendedRuntime";

		#endregion

		#region static members

		/// <summary>
		/// Filled on first lookup and reused afterwards; nothing shown here resets it once it is
		/// non-null.
		/// </summary>
		internal static string CachedRuntimeLicense;

		/// <summary>
		/// Starts at zero, so the first check always runs; it is set only after a successful
		/// validation, so after a failure every call checks again.
		/// </summary>
		internal static long LastCheckTicks;

		/// <summary>
		/// Limits the lc branch of ValidateLicense to one key save per process.
		/// </summary>
		private static int count = 0;

		#endregion

		#region constructors

		private LicenseManager()
		{
			//no instances required - class consists of static members only
		}

		#endregion

        #region internal static methods

		internal static void ValidateLicense( Type type )
        {
			bool flag = IsTesting();

            LicenseUsageMode currentMode = System.ComponentModel.LicenseManager.UsageMode;

            // The design-time branch always returns without validating; only a process named lc
            // also saves a key.
            if (currentMode == LicenseUsageMode.Designtime && !flag)
            {

                if (Process.GetCurrentProcess().ProcessName.Equals("lc", StringComparison.OrdinalIgnoreCase))
                {

                    if (count > 0)
                    {
                        return;
                    }

                    // The listener is attached only around CreateRuntimeLicenseKey, so its
                    // Trace.TraceInformation message reaches the console and the listener is
                    // removed afterwards.
                    ConsoleTraceListener traceListener = new ConsoleTraceListener();

                    Trace.Listeners.Add(traceListener);

                    count++;

                    System.ComponentModel.LicenseManager.CurrentContext.SetSavedLicenseKey(
                        typeof(DefaultsHolder),
                        CreateRuntimeLicenseKey());

                    Trace.Listeners.Remove(traceListener);

                }

                return;

            }

			DateTime dt = DateTime.Now;

			// Throttles checks: if the last success was, say, 3 hours ago, the difference is below
			// TicksPerDay and nothing is checked.
			if (dt.Ticks - LastCheckTicks < TimeSpan.TicksPerDay)
            {
                return;
            }

			// The return value is discarded; the call is made to populate CachedRuntimeLicense,
			// which CheckRuntimeLicense reads next.
			GetRuntimeLicenseString();

			CheckRuntimeLicense();

        }

        #endregion

        #region private static methods

		private static bool IsTesting() {

			// Any loaded assembly whose full name starts with one of these prefixes makes the
			// result false, whatever the entry assembly is.
			foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
			{

				if ( assembly.FullName.StartsWith( "webdev.webhost", StringComparison.OrdinalIgnoreCase ) ||
				     assembly.FullName.StartsWith( "app_web", StringComparison.OrdinalIgnoreCase ) ||
				     assembly.FullName.StartsWith( "app_code", StringComparison.OrdinalIgnoreCase ) ||
				     assembly.FullName.StartsWith( "app_global", StringComparison.OrdinalIgnoreCase ) ||
				     assembly.FullName.StartsWith( "system.web.services", StringComparison.OrdinalIgnoreCase ) ||
				     assembly.FullName.StartsWith( "microsoft.windowsazure.serviceruntime", StringComparison.OrdinalIgnoreCase ) ||
				     assembly.FullName.StartsWith( "microsoft.visualstudio.qualitytools.", StringComparison.OrdinalIgnoreCase ) ||
				     assembly.FullName.StartsWith( "nunit.core", StringComparison.OrdinalIgnoreCase ) ) {

					return false;
				}

			}

			// Otherwise the result is true only when there is no entry assembly or reading it
			// throws.
			try { 
				if ( Assembly.GetEntryAssembly() == null ) {
					return true;
				}
			}
			catch ( Exception ) {
				return true;
			}

			return false;
		}

		private static string GetLicenseStringFromAnyLoadedAssemblies()
        {

			string licenseKey = null;


			// The entry assembly is searched first; only if it holds no key is every loaded
			// assembly scanned in load order, and the first non-null key wins.
			Assembly entryAssembly = Assembly.GetEntryAssembly();
			if ( entryAssembly != null )
            {

				licenseKey = System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey( typeof (DefaultsHolder), entryAssembly );

            }

            if (licenseKey != null)
            {
                return licenseKey;
            }

			Assembly [] assemblies = AppDomain.CurrentDomain.GetAssemblies();

			for ( int i = 0; i < assemblies.Length; i++ )
			{

				Assembly item = assemblies[i];

				// Dynamic assemblies are skipped.
				if ( item.IsDynamic == false)
				{
					
					licenseKey = System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey(typeof (DefaultsHolder), item);

                    if (licenseKey != null)
                    {
                        return licenseKey;
                    }
                }
            }

            return null;
        }

		private static string GetRuntimeLicenseString()
        {

			// Saved keys in assemblies take priority; the license data is loaded only when none is
			// found, and that load can start a new trial.
			if ( CachedRuntimeLicense == null )
				CachedRuntimeLicense = GetLicenseStringFromAnyLoadedAssemblies();

			if ( CachedRuntimeLicense == null )
				CachedRuntimeLicense = LoadRuntimeLicenseData().RuntimeLicense;

			return CachedRuntimeLicense;

        }

		internal static void ValidateRuntimeLicense(string runTimeLicense)
        {

            // A trial key has the form TRIAL:<encrypted>; the second colon-separated part decrypts
            // to an expiry as a tick count. For example, with an expiry of 1000 ticks, a current
            // value of 1001 throws. Any other key goes to LicenseValidator.
            if (runTimeLicense.StartsWith("TRIAL:"))
            {
                long ticks = Convert.ToInt64(RuntimeLicenseData.Decrypt(runTimeLicense.Split(new char[] { ':' })[1]));

                if (DateTime.Now.Ticks > ticks)
                {
                    throw new BriderixLicenseException("Free 30-day trial license has expired.");
                }
            }
			else {

				LicenseValidator.VerifyRuntimeLicense( runTimeLicense );
			}

        }

        internal static string GetRuntimeLicense()
        {
            return LoadRuntimeLicenseData().RuntimeLicense;

        }

        /// <summary>
        /// Windows Forms is reached through reflection, so there is no compile-time reference. Any
        /// failure, including the assembly or types not being found, is swallowed, and the message
        /// then appears only through Trace.
        /// </summary>
        private static void ShowMessageBox(string message, int icon )
        {

            try
            {
				//load required types from System.Windows.Forms

				Assembly windowsFormsAssembly = Assembly.Load( "System.Windows.Forms" );

				Type messageBoxType = null;

				Type messageBoxButtonsType = null;

				Type messageBoxIconsType = null;

				//find constants

				Type [] allTypes = windowsFormsAssembly.GetTypes();

				for (int i = 0; i < allTypes.Length; i++ )
				{
	
					Type type = allTypes[i];

					if ( type.Name == "MessageBox" )
					{
						messageBoxType = type;
					}
					else if ( type.Name == "MessageBoxButtons" )
					{
						messageBoxButtonsType = type;
					}
					else if ( type.Name == "MessageBoxIcon" )
					{
						messageBoxIconsType = type;
					}


				}

				//find method to invoke

				System.Reflection.MethodInfo methodInfo = messageBoxType.GetMethod( "Show", new Type [] {typeof(string), typeof(string), messageBoxButtonsType, messageBoxIconsType} );

				//call method if found

				if ( methodInfo != null )
				{
					// The icon argument is passed through unchanged as the MessageBoxIcon value
					// chosen by Message.
					methodInfo.Invoke( null, new object [] { message, GetProductName(), /*OK*/0, icon } );
				}
			}

			catch (Exception)
			{

			}
        }

		private static string CreateRuntimeLicenseKey()
		{
			// Reads the license data, which can create and save a trial if none exists, and logs
			// the key through Trace.
			string licenseKey = GetRuntimeLicense();

			Message( "Accessing Developer License: Runtime License key (" + licenseKey + ") generated.", TraceLevel.Info, false );

			return licenseKey;
		}

		private static void CheckRuntimeLicense()
		{
			StringBuilder sb = new StringBuilder();

			// Reached when neither a saved key nor the license data produced a value.
			if ( CachedRuntimeLicense == null )
			{
				sb.Append( "No runtime license found. " );

				sb.Append( "Please refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance." );

				throw new BriderixLicenseException( sb.ToString() );
			}

			try
			{
				ValidateRuntimeLicense( CachedRuntimeLicense );
			}
			catch ( Exception ex )
			{
				// Any validation failure, including an expired trial, is rewrapped with the
				// original as the inner exception.
				throw new BriderixLicenseException( "Runtime license check failed.", ex );
			}

			LastCheckTicks = DateTime.Now.Ticks;
		}

		#endregion

		#region internal static methods

		/// <summary>
		/// Each of the Error, Warning and Info levels is traced and can show a dialog with a
		/// matching icon; other levels are ignored.
		/// </summary>
		public static void Message( string message, TraceLevel level, bool showMessageBox )
        {

                switch (level)
                {
                    case TraceLevel.Error:
                    {

                        Trace.TraceError(message);

                        if (showMessageBox)
                        {
							ShowMessageBox(message, 16);
                        }
                        break;
                    }

                    case TraceLevel.Warning:
                    {

                        Trace.TraceWarning(message);

                        if (showMessageBox)
                        {
							ShowMessageBox(message, 48);
                        }
                        break;
                    }

                    case TraceLevel.Info:
                    {

                        Trace.TraceInformation(message);

                        if (showMessageBox)
                        {
							ShowMessageBox(message, 64);
                        }
                        break;
                    }

                }

		}


		internal static RuntimeLicenseData LoadRuntimeLicenseData() {

			string licensePath = string.Empty;

			// An existing license path means a license was saved before, so it is loaded instead
			// of starting another trial.
			if ( RuntimeLicenseData.TryGetLicensePath( Assembly.GetExecutingAssembly(), ref licensePath ) )
			{

				try
				{
					return RuntimeLicenseData.LoadLicense( Assembly.GetExecutingAssembly() );
				}
				catch ( Exception ex )
				{
					throw new BriderixLicenseException( "There is a problem with your Developer License. Please contact support@vendor.example and provide this exception's inner exception.", ex );
				}
			}


			// No saved license was found: a trial is started and saved, so the next load takes the
			// branch above, and the user is told once through a message box.
			RuntimeLicenseData assembly = new RuntimeLicenseData( Assembly.GetExecutingAssembly() );


			assembly.StartTrial();

			assembly.Save();

			StringBuilder sb = new StringBuilder();

			sb.Append( "Thank you for using " + GetProductName() + ". " );

			sb.Append( "A free 30-day trial license has been activated and will expire in 30 days. " );

			sb.Append( "Visit vendor.example to purchase a Developer License, or contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0199." );

			Message( sb.ToString(), TraceLevel.Info, true );

			return assembly;

		}

		internal static string GetProductName()
		{
			return ((AssemblyProductAttribute)Attribute.GetCustomAttribute( Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute) )).Product;
		}

		internal static string GetProductCodeVersion()
		{
			Version version = Assembly.GetExecutingAssembly().GetName().Version;

			return GetProductCode() + "-" + version.Major.ToString() + "." + version.Minor.ToString();
		}

		internal static string GetProductVersionString()
		{
			Version version = Assembly.GetExecutingAssembly().GetName().Version;

			return GetProductName() + " " + version.Major.ToString() + "." + version.Minor.ToString();
		}

		internal static string GetAssemblyPath( Assembly assembly )
		{
			// Converts the assembly location to a local file-system path through Uri.
			return new Uri( assembly.Location ).LocalPath;
		}

		internal static string GetProductCode()
		{
			return ((ProductCodeAttribute)Attribute.GetCustomAttribute( Assembly.GetExecutingAssembly(), typeof(ProductCodeAttribute) )).ProductCode;
		}

		#endregion

	}

    /// <summary>
    /// Assembly-level attribute read by GetProductCode; the parameterless constructor stores an
    /// empty string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
	internal class ProductCodeAttribute : Attribute
	{
		
		private string productCode;

        public ProductCodeAttribute()
            : this(string.Empty)
        {
        }

        public ProductCodeAttribute( string productCode )
        {
            this.productCode = productCode;
        }


        public string ProductCode
        {
            get
            {
                return productCode;
            }
        }

    }


    /// <summary>
    /// Assembly-level attribute holding a purchase URL; the parameterless constructor stores an
    /// empty string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
	internal class ProductPurchaseUrlAttribute : Attribute
	{
		private string productPurchaseUrl;

        public ProductPurchaseUrlAttribute()
            : this(string.Empty)
        {
        }

        public ProductPurchaseUrlAttribute( string productPurchaseUrl )
        {
            this.productPurchaseUrl = productPurchaseUrl;
        }


        public string ProductPurchaseUrl
        {
            get
            {
                return productPurchaseUrl;
            }
        }


    }
}
