using System.ComponentModel;
using System.Runtime.InteropServices;
using RalteZo;

namespace ObsaLin.Services;

using RalteZo = global::RalteZo.RalteZo;

/// <summary>
/// Owns an optional connection to an SMB share (e.g. <c>\\server\TV</c>) for the
/// lifetime of the owner, using the Win32 networking API.
/// </summary>
public sealed class NetworkShareConnector : IDisposable
{
	private readonly string _remoteName;
	private readonly string? _userName;
	private readonly string? _password;
	private bool _connected;

	private const int NoError = 0;
	private const int ErrorAlreadyAssigned = 85; // The share is already assigned to a local device (drive letter/UNC collision).
	private const int ErrorSessionCredentialConflict = 1219; // Another user name already owns a session with this server.

	/// <summary>
	/// Optionally connects to a UNC share using the provided credentials.
	/// </summary>
	/// <param name="remoteSharePath">UNC path to the share, for example <c>\\server\TV</c>.</param>
	/// <param name="userName">User name; <see langword="null"/> or whitespace uses the current credentials.</param>
	/// <param name="password">Password; ignored when <paramref name="userName"/> is empty.</param>
	/// <param name="domain">Optional domain or machine name prepended to <paramref name="userName"/>.</param>
	public NetworkShareConnector(string remoteSharePath, string? userName, string? password, string? domain)
	{
		this._remoteName = NormalizeRemoteName(remoteSharePath);

		if (string.IsNullOrWhiteSpace(userName) is false)
		{
			// With a domain, e.g. "OFFICE" and "kiosk", the stored name is "OFFICE\kiosk".
			this._userName = string.IsNullOrWhiteSpace(domain)
				? userName
				: $"{domain}\\{userName}";
		}

		// Stored even without a user name, but Connect then returns before using it.
		this._password = password;
	}

	/// <summary>
	/// Connects to the configured share when credentials were supplied.
	/// Safe to call when there is nothing to connect; returns <see langword="false"/>.
	/// </summary>
	/// <returns><see langword="true"/> when a connection was created by this process.</returns>
	/// <exception cref="IOException">The share could not be reached or the credentials were rejected.</exception>
	public bool Connect()
	{
		// Without a user name no connection is made, and access falls back to the current
		// credentials.
		if (this._connected || string.IsNullOrWhiteSpace(this._userName) || string.IsNullOrEmpty(this._remoteName))
		{
			return false;
		}

		NetResource resource = new ()
		{
			Scope = ResourceScope.GlobalNetwork,
			ResourceType = ResourceType.Disk,
			DisplayType = ResourceDisplayType.Share,
			RemoteName = this._remoteName,
		};

		// Flags 0 makes a connection that is not remembered in the user profile.
		int result = WNetAddConnection2(resource, this._password, this._userName, Connectionflags: 0);

		if (result is ErrorSessionCredentialConflict || result is ErrorAlreadyAssigned)
		{
			// A session with the server already exists. This call created no connection, so it
			// stays unmarked and Dispose leaves the other session's connection open.
			return false;
		}

		if (result is not NoError)
		{
			// Win32Exception supplies the system's message text for the error code.
			Win32Exception nativeError = new (error: result);
			RalteZo.DebugLog($"WNetAddConnection2 failed for '{this._remoteName}' (code {result}).", nativeError);
			throw new IOException($"Failed to connect to share '{this._remoteName}': {nativeError.Message}", nativeError);
		}

		this._connected = true;
		return true;
	}

	/// <summary>
	/// Closes the share connection when <see cref="Connect"/> marked it as connected.
	/// </summary>
	public void Dispose()
	{
		if (this._connected is false || string.IsNullOrEmpty(this._remoteName))
		{
			return;
		}

		try
		{
			// Force closes the connection even with open files; the return code is ignored.
			_ = WNetCancelConnection2(this._remoteName, Flags: 0, Force: true);
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog($"WNetCancelConnection2 failed for '{this._remoteName}'.", ex);
		}
		finally
		{
			// Cleared in finally so a second Dispose does nothing.
			this._connected = false;
		}
	}

	private static string NormalizeRemoteName(string remoteSharePath)
	{
		if (string.IsNullOrWhiteSpace(remoteSharePath))
		{
			return string.Empty;
		}

		// Reduces a path to its server and share, e.g. "\\server\TV\Promo\" becomes "\\server\TV";
		// a non-UNC path or one with fewer than two segments is only trimmed.
		string trimmed = remoteSharePath.TrimEnd('\\', '/');
		if (trimmed.StartsWith("\\\\", StringComparison.Ordinal) is false)
		{
			return trimmed;
		}

		string[] parts = trimmed.Substring(startIndex: 2).Split(['\\'], StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length < 2)
		{
			return trimmed;
		}

		return $"\\\\{parts[0]}\\{parts[1]}";
	}

	private enum ResourceScope
	{
		Connected = 1,
		GlobalNetwork = 2,
		Remembered = 3,
		Recent = 4,
		Context = 5,
	}

	private enum ResourceType
	{
		Any = 0,
		Disk = 1,
		Print = 2,
	}

	private enum ResourceDisplayType
	{
		Generic = 0,
		Domain = 1,
		Server = 2,
		Share = 3,
	}

	/// <summary>
	/// Sequential layout matches NETRESOURCE field order; as a class it is marshaled by reference,
	/// as the native pointer parameter expects. Its strings are wide, like the entry points'.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private sealed class NetResource
	{
		public ResourceScope Scope;
		public ResourceType ResourceType;
		public ResourceDisplayType DisplayType;
		public int Usage;
		public string? LocalName;
		public string? RemoteName;
		public string? Comment;
		public string? Provider;
	}

	/// <summary>
	/// CharSet.Unicode binds to the wide-character entry points.
	/// </summary>
	[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
	private static extern int WNetAddConnection2(NetResource netResource, string? password, string? username, int Connectionflags);

	[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
	private static extern int WNetCancelConnection2(string name, int Flags, bool Force);
}
