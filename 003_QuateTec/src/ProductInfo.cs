/*
 * Enforces a runtime license for this assembly. In design mode under a process named lc, it saves
 * a runtime key into the license context once per process. Otherwise it checks at most once a day:
 * it finds a key (one saved in a loaded assembly, else license data, starting a trial when no
 * license path exists), validates it, and records the check time. Failures surface as
 * BriderixLicenseException, and messages go to Trace and, optionally, a reflected message box.
 */
using System;
using System.Diagnostics;
using Briderix.Common;
using Briderix.Sockets;
using QuateTec;

internal class ProductInfo
{
	internal const string TrialKind = "Trial";
	internal const string RuntimeKind = "Runtime";
	internal const string ExtendedRuntimeKind = "ExtendedRuntime";
	/// <summary>
	/// Filled lazily by GetCachedRuntimeLicense and kept for the process, so later checks reuse the
	/// same key.
	/// </summary>
	internal static string CachedRuntimeLicense;
	/// <summary>
	/// Tick count of the last successful check; it starts at 0, so the first runtime call always
	/// validates.
	/// </summary>
	internal static long LastCheckTicks;
	/// <summary>
	/// Counts saved design-time keys so the lc branch writes a key only once per process.
	/// </summary>
	private static int designTimeKeyRequests;

	private ProductInfo()
	{
	}

	internal static void EnsureLicensed(Type type)
	{
		bool noEntryAssembly = HasNoEntryAssembly();
		// The design-time branch runs only if HasNoEntryAssembly is false, meaning a listed host
		// assembly is loaded or an entry assembly exists.
		if ((System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime) && !noEntryAssembly)
		{
			if (!System.Diagnostics.Process.GetCurrentProcess().ProcessName.Equals("lc", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			if (designTimeKeyRequests > 0)
			{
				return;
			}
			// The console listener is attached only while the key is generated, so its Info trace
			// prints to the lc console, then removed.
			ConsoleTraceListener cons = new ConsoleTraceListener();
			System.Diagnostics.Trace.Listeners.Add(cons);
			designTimeKeyRequests++;
			System.ComponentModel.LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(Placeholder), GenerateRuntimeLicenseKey());
			System.Diagnostics.Trace.Listeners.Remove(cons);
			return;
		}
		DateTime v = DateTime.Now;
		// 864000000000 ticks of 100 ns is one day, so checks closer together than that return at
		// once.
		if (v.Ticks - LastCheckTicks < 864000000000L)
		{
			return;
		}
		// Must run first: it fills CachedRuntimeLicense, which CheckRuntimeLicense reads. The
		// returned value is not needed here.
		GetCachedRuntimeLicense();
		CheckRuntimeLicense();
	}

	private static bool HasNoEntryAssembly()
	{
		System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
		foreach (System.Reflection.Assembly assembly in assemblies)
		{
			// Any assembly whose name starts with one of these prefixes counts as having an entry
			// assembly.
			if (assembly.FullName.StartsWith("webdev.webhost", StringComparison.OrdinalIgnoreCase) ||
				assembly.FullName.StartsWith("app_web", StringComparison.OrdinalIgnoreCase) ||
				assembly.FullName.StartsWith("app_code", StringComparison.OrdinalIgnoreCase) ||
				assembly.FullName.StartsWith("app_global", StringComparison.OrdinalIgnoreCase) ||
				assembly.FullName.StartsWith("system.web.services", StringComparison.OrdinalIgnoreCase) ||
				assembly.FullName.StartsWith("microsoft.windowsazure.serviceruntime", StringComparison.OrdinalIgnoreCase) ||
				assembly.FullName.StartsWith("microsoft.visualstudio.qualitytools.", StringComparison.OrdinalIgnoreCase) ||
				assembly.FullName.StartsWith("nunit.core", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}
		try
		{
			// With no listed host loaded, the result is true only when there is no entry assembly
			// or asking for it throws.
			return System.Reflection.Assembly.GetEntryAssembly() == null;
		}
		catch (Exception)
		{
			return true;
		}
	}

	private static string GetSavedLicenseKey()
	{
		System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
		// The entry assembly is tried first. Then each non-dynamic loaded assembly is tried, and
		// the first non-null key wins.
		string savedLicenseKey = ((entryAssembly != null) ? System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey(typeof(Placeholder), entryAssembly): null);
		if (savedLicenseKey == null)
		{
			System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (System.Reflection.Assembly assembly in assemblies)
			{
				if (!assembly.IsDynamic)
				{
					savedLicenseKey = System.ComponentModel.LicenseManager.CurrentContext.GetSavedLicenseKey(typeof(Placeholder), assembly);
					if (savedLicenseKey != null)
					{
						break;
					}
				}
			}
		}
		if (savedLicenseKey != null)
		{
			return savedLicenseKey;
		}
		return null;
	}

	private static string GetCachedRuntimeLicense()
	{
		if (CachedRuntimeLicense == null)
		{
			CachedRuntimeLicense = GetSavedLicenseKey();
		}
		if (CachedRuntimeLicense == null)
		{
			// This fallback can start and save a trial and show a dialog, or throw if the
			// developer license fails to load.
			CachedRuntimeLicense = LoadLicenseData().RuntimeLicense;
		}
		return CachedRuntimeLicense;
	}

	internal static void ValidateLicenseKey(string a)
	{
		if (a.StartsWith("TRIAL:"))
		{
			// For "TRIAL:xyz", Split gives ["TRIAL","xyz"] and "xyz" is decrypted to an expiry
			// tick count. Text that is not numeric makes Convert throw, and the caller wraps that.
			long timeLimit = Convert.ToInt64(RuntimeLicenseData.Decrypt(a.Split(':')[1]));
			DateTime now = DateTime.Now;
			if (now.Ticks > timeLimit)
			{
				throw new BriderixLicenseException("Free 30-day trial license has expired.");
			}
		}
		else 
		{
			ProductLicenseVerifier.VerifyLicense(a);
		}
	}

	internal static string GetRuntimeLicenseKey()
	{
		return LoadLicenseData().RuntimeLicense;
	}

	private static void ShowMessageBox(string message, int icon)
	{
		try
		{
			// System.Windows.Forms is loaded by name and its types are found by simple name, so
			// there is no compile-time reference. Any failure, such as a missing assembly or type,
			// is swallowed.
			System.Reflection.Assembly assembly =  System.Reflection.Assembly.Load("System.Windows.Forms");
			System.Type iconType = null;
			System.Type buttonsType = null;
			System.Type messageBox = null;
			foreach (System.Type t in assembly.GetTypes())
			{
				if (t.Name == "MessageBox")
				{
					messageBox = t;
					continue;
				}
				else if (t.Name == "MessageBoxButtons")
				{
					buttonsType = t;
				}
				else if (t.Name == "MessageBoxIcon")
				{
					iconType = t;
				}
			}
			// static method "Show(string, string, MessageBoxButtons, MessageBoxIcon)
			System.Reflection.MethodInfo methodInfo = messageBox.GetMethod("Show", new Type[] { typeof(string), typeof(string), buttonsType, iconType });
			if (methodInfo != null)
			{
				// static method, so obj is null
				methodInfo.Invoke(null, new object[] { message, GetProductName(), 0, icon });
			}
		}
		catch  (Exception)
		{
		}
	}

	public static void LogLicenseMessage(string a, TraceLevel b, bool o)
	{
		// Each level traces and, when o is set, shows a dialog with its own icon value. Other
		// levels do nothing.
		switch (b)
		{
			case TraceLevel.Error:
				System.Diagnostics.Trace.TraceError(a);
				if (o)
				{
					ShowMessageBox(a, 16);
					break;
				}
				break;

			case TraceLevel.Warning:
				string y = a;
				System.Diagnostics.Trace.TraceWarning(y);
				if (o)
				{
					ShowMessageBox(a, 48);
					return;
				}
				return;

			case TraceLevel.Info:
				System.Diagnostics.Trace.TraceInformation(a);
				if (o)
				{
					ShowMessageBox(a, 64);
				}
				break;
		}
	}

	internal static RuntimeLicenseData LoadLicenseData()
	{
		string licensePath = string.Empty;
		// With no license path, a trial is started and saved, and the user is told through a
		// dialog. Otherwise a developer license is loaded, and any failure is wrapped with it as
		// the inner exception.
		if (!RuntimeLicenseData.TryGetLicensePath(System.Reflection.Assembly.GetExecutingAssembly(), ref licensePath))
		{
			RuntimeLicenseData data = new RuntimeLicenseData(System.Reflection.Assembly.GetExecutingAssembly());
			data.StartTrial();
			data.SaveLicense();
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.Append("Thank you for using " + GetProductName() + ". ");
			builder.Append("A free 30-day trial license has been activated and will expire in 30 days. ");
			builder.Append("Visit vendor.example to purchase a Developer License, or contact us at support@vendor.example, sales@vendor.example or 555-0100.");
			LogLicenseMessage(builder.ToString(), TraceLevel.Info, true);
			return data;
		}
		try
		{
			return RuntimeLicenseData.LoadDeveloperLicense(System.Reflection.Assembly.GetExecutingAssembly());
		}
		catch (Exception exception)
		{
			throw new BriderixLicenseException("There is a problem with your Developer License. Please contact support@vendor.example and provide this exception's inner exception.", exception);
		}
	}

	private static string GenerateRuntimeLicenseKey()
	{
		// Reads license data directly rather than the cache and logs without a dialog, since it
		// runs in the lc build process.
		string runtimeLicense = GetRuntimeLicenseKey();
		LogLicenseMessage("Accessing Developer License: Runtime License key generated.", TraceLevel.Info, false);
		return runtimeLicense;
	}

	private static void CheckRuntimeLicense()
	{
		// A key is required here. Validation errors are wrapped, and only a passing check updates
		// LastCheckTicks, so a failed check runs again on the next call.
		if (CachedRuntimeLicense == null)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.Append("No runtime license found. ");
			builder.Append("Please refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance.");
			throw new BriderixLicenseException(builder.ToString());
		}
		try
		{
			ValidateLicenseKey(CachedRuntimeLicense);
		}
		catch (Exception exception)
		{
			throw new BriderixLicenseException("Runtime license check failed.", exception);
		}
		DateTime now = DateTime.Now;
		LastCheckTicks = now.Ticks;
	}

	internal static string GetProductName()
	{
		// The executing assembly must carry AssemblyProductAttribute. Without it the cast gives
		// null and reading Product throws.
		return ((System.Reflection.AssemblyProductAttribute) Attribute.GetCustomAttribute( System.Reflection.Assembly.GetExecutingAssembly(), typeof (System.Reflection.AssemblyProductAttribute))).Product;
	}

	internal static string GetProductCodeAndVersion()
	{
		System.Version version =  System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
		return (GetProductCode() + "-" + version.Major.ToString() + "." + version.Minor.ToString());
	}

	internal static string GetProductNameAndVersion()
	{
		System.Version version =  System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
		return (GetProductName() + " " + version.Major.ToString() + "." + version.Minor.ToString());
	}

	internal static string GetAssemblyPath(System.Reflection.Assembly a)
	{
		// Location is parsed as a URI to get a local file path, so an empty Location makes the Uri
		// constructor throw.
		return new Uri(a.Location).LocalPath;
	}

	internal static string GetProductCode()
	{
		// Needs ProductCodeAttribute on the executing assembly, because a missing attribute makes
		// this read throw.
		return ((ProductCodeAttribute) Attribute.GetCustomAttribute( System.Reflection.Assembly.GetExecutingAssembly(), typeof (ProductCodeAttribute))).ProductCode;
	}
}
