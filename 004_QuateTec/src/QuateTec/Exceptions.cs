/*
 * Defines the numeric codes for decoding errors, response error status, security errors and
 * protocol version.
 */
namespace QuateTec
{
	public enum ErrorCode
	{
		AuthenticationFailed = 0,
		DecryptionFailed = 1,
		IncompleteMessage = 2,
		InvalidLength = 3,
		InvalidIdEncoding = 4,
		InvalidSecurityFlag = 5,
		TagNotSupported = 6,
		UnknownUsername = 7
	}

	public enum ErrorStatus
	{
		Success = 0,
		TooBig = 1,
		NoSuchName = 2,
		BadValue = 3,
		ReadOnly = 4,
		GeneralError = 5,
		NoAccess = 6,
		WrongType = 7,
		WrongLength = 8,
		WrongEncoding = 9,
		WrongValue = 10,
		NoCreation = 11,
		InconsistentValue = 12,
		ResourceUnavailable = 13,
		CommitFailed = 14,
		UndoFailed = 15,
		AuthorizationError = 16,
		NotWritable = 17,
		InconsistentName = 18
	}

	public enum SecurityErrorCode
	{
		AuthorizationFailed = 0,
		InvalidUsername = 1,
		NotInTimeWindow = 2,
		PrivacyFailure = 3,
		UnknownEngineId = 4,
		UnknownReportValue = 5,
		Unsupported = 6,
		DiscoveryFailed = 7
	}

	/// <summary>
	/// Three is 3 rather than 2, so the members are not consecutive and casting 2 gives an unnamed
	/// value.
	/// </summary>
	public enum SnmpVersion
	{
		One = 0,
		Two = 1,
		Three = 3
	}
}
