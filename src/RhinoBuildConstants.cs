/// <summary>
/// Holds fixed build identity values: the version as a string and as numbers, build time fields, a
/// pre-release flag, the registry key path for the major version, and license GUIDs, with two
/// aliases that name the current and previous commercial license.
/// </summary>
static class RhinoBuildConstants
{
	public const string VERSION_STRING = "9.2.26328.07001";
	/// <summary>
	/// These strings repeat parts of VERSION_STRING and match MAJOR_VERSION and MINOR_VERSION, but
	/// nothing derives one from another, so all must be changed together.
	/// </summary>
	public const string MAJOR_MINOR_VERSION_STRING = "9.2";
	public const string MAJOR_VERSION_STRING = "9";
	public const int MAJOR_VERSION = 9;
	public const int MINOR_VERSION = 2;
	public const int YEAR = 2026;
	public const int MONTH = 11;
	public const int DAY_OF_MONTH = 24;
	public const int HOUR = 7;
	public const int MINUTE = 0;
	public const bool PRE_RELEASE = false;
	public static string RegistryRoot
	{
		// The path is rebuilt from MAJOR_VERSION on each read, so with 9 it ends in \9.0; the
		// minor version is not part of it.
		get { return string.Format(@"Software\TelteRa\Rhinoceros\{0}.0", RhinoBuildConstants.MAJOR_VERSION); }
	}
	public const bool USE_COMMERCIAL_LICENSE = true;
	public static readonly System.Guid LICENSE_GUID_V7_COMMERCIAL = new System.Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A");
	public static readonly System.Guid LICENSE_GUID_V8_COMMERCIAL = new System.Guid("868C63F5-3760-4A45-8600-5399CC57B47C");
	public static readonly System.Guid LICENSE_GUID_V9_COMMERCIAL = new System.Guid("953A29B7-895D-4389-9374-F5106F10D17D");
	public static readonly System.Guid LICENSE_GUID_V6_WIP = new System.Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B");
	/// <summary>
	/// These aliases pick which GUIDs count as current and previous; moving to a new major version
	/// means repointing both.
	/// </summary>
	public static readonly System.Guid LICENSE_GUID_THIS_VERSION = LICENSE_GUID_V9_COMMERCIAL;
	public static readonly System.Guid LICENSE_GUID_PREV_VERSION = LICENSE_GUID_V8_COMMERCIAL;
	public const string GoogleAnalyticsRhinoTrackingID = "YOUR_TRACKING_ID";
}
