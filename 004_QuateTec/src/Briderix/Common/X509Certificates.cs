/*
 * Supplies small certificate, exception and chain types used elsewhere. X509Chain copies its
 * RevocationMode and RevocationFlag onto a framework chain, builds that chain for one certificate
 * and keeps the resulting status array. LicenseException records the licensed type and the
 * instance involved, and carries a fixed HResult.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace Briderix.Common
{
	public class X509CertificateCollection : List<X509Certificate>
	{
		public X509CertificateCollection()
		{
		}
	}

	public class AuthenticationException : SystemException
	{
		internal AuthenticationException(string message) : base(message)
		{
		}
	}
}

namespace Briderix.Common
{
	public class LicenseException : SystemException
	{
		private object licensee;

		private Type type;

		public Type LicensedType
		{
			get
			{
				return this.type;
			}
		}

		internal LicenseException(Type type) : this(type, null, "LicExceptionTypeOnly: " + type.FullName)
		{
		}

		internal LicenseException(Type type, object instance) : this(type, null, "LicExceptionTypeAndInstance: " + type.FullName + " : " + instance.GetType().FullName)
		{
		}

		/// <summary>
		/// Both full constructors set the same HResult; the two shorter ones pass a null instance
		/// and build the message from type names only.
		/// </summary>
		internal LicenseException(Type type, object instance, string message ) : base(message)
		{
			this.type = type;
			this.licensee = instance;
			this.HResult = -2146232063;
		}
			
		internal LicenseException(Type type, object instance, string message, Exception innerException) : base( message, innerException)
		{
			this.type = type;
			this.licensee = instance;
			this.HResult = -2146232063;
		}
	}
}

namespace Briderix.Common
{
	public sealed class X509ChainPolicy
	{
		public X509RevocationMode RevocationMode;
		public X509RevocationFlag RevocationFlag;
	}

	public class X509Chain
	{
		private void Reset()
		{
		}

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern void SetLastError(uint dwErrorCode);

		public bool Build(X509Certificate certificate)
		{
			System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain();
			chain.ChainPolicy.RevocationMode = this.ChainPolicy.RevocationMode;
			chain.ChainPolicy.RevocationFlag = this.ChainPolicy.RevocationFlag;
			// The framework chain builds only from an X509Certificate2, so the certificate is
			// wrapped; the policy is copied first so that it applies to this build.
			bool result = chain.Build(new X509Certificate2(certificate));
			this.ChainStatus = chain.ChainStatus;
			return result;
		}

		public X509ChainPolicy ChainPolicy = new X509ChainPolicy();
		/// <summary>
		/// Starts empty so ChainStatus can be read before Build runs; each Build replaces it.
		/// </summary>
		public X509ChainStatus[] ChainStatus = new X509ChainStatus[0];
	}
}
