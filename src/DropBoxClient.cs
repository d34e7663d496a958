#pragma warning disable 1702

namespace DropBoxClient
{
	using DropNet;
	using DropNet.Models;
	using System;
	using System.IO;
	using System.Reflection;
	using System.Threading;

	/// <summary>
	/// Simple DropBox client library <br/>
	/// Works as singleton
	/// </summary>
	public class DropBoxClient
	{
		/// <summary>
		/// OnAuth delegate type <br/>
		/// Should invoke external browser at <paramref name="url"/> when DropBox authorization is required <br/>
		/// Once loaded DropBox should redirect browser to a local <paramref name="redirectUrl"/> marked in App Console <br/>
		/// At that time a web server should be started at localhost:80 to listen for callback call to "/" resource <br/>
		/// Upon receiving callback <paramref name="callback"/> should be invoked
		/// </summary>
		/// <param name="url">DropBox authorization URL</param>
		/// <param name="redirectUrl">Redirection URL to start web server listener at on</param>
		/// <param name="callback">Callback function to invoke once access token is recived</param>
		public delegate void OnAuthDelegate(string url, string redirectUrl, Action callback);

		protected const Int32 __waitTimeoutMs = 1000;
		protected const Int32 __waitLoopLimit = 60;

		#region Constants & Members

		private const String __apiKey = "YOUR_APP_KEY";
		private const String __appSecret = "YOUR_APP_SECRET";

		private String _redirectUrl;
		private DropNetClient _client;
		private UserLogin _userLogin;
		private OnAuthDelegate _onAuth;

		#endregion Constants & Members

		#region Singleton

		private static Object _lock = new Object();
		private static DropBoxClient _instance = null;

		/// <summary>
		/// Initializes DropBoxClient singleton instance
		/// Should be called once before a call to Instance property
		/// </summary>
		/// <typeparam name="T">DropBoxClient derived class to create instance of</typeparam>
		/// <param name="redirectUrl">Local host redirection URL to receive authorization callback from DropBox service at</param>
		/// <param name="onAuth">Authorization callback delegate implementing dialog with an external browser invocation and show</param>
		/// <returns>Created singleton instance</returns>
		public static DropBoxClient Initialize<T>(string redirectUrl, OnAuthDelegate onAuth) where T : DropBoxClient
		{
			// Only the first call creates the instance; later calls return it and ignore their
			// arguments, including a different T.
			if (_instance == null)
				lock (_lock)
					if (_instance == null)
					{
						// T must declare a non-public instance constructor taking (String,
						// OnAuthDelegate), or GetConstructor returns null.
						ConstructorInfo ctor = typeof(T).GetConstructor(
							BindingFlags.NonPublic | BindingFlags.Instance, null,
							new Type[] { typeof(String), typeof(OnAuthDelegate) }, null);
						return _instance = (DropBoxClient)ctor.Invoke(new Object[] { redirectUrl, onAuth });
					}
			return _instance;
		}
		/// <summary>
		/// Query singleton initialization state
		/// </summary>
		public static Boolean IsInitialized { get { return _instance != null; } }

		/// <summary>
		/// Returns DropBoxClient singleton instance
		/// Initialize() method should be called first
		/// </summary>
		public static DropBoxClient Instance { get { lock (_lock) return _instance; } }

		protected DropBoxClient(String redirectUrl, OnAuthDelegate onAuth)
		{
			_redirectUrl = redirectUrl;
			_onAuth = onAuth;
		}

		#endregion Singleton

		#region Authorization

		/// <summary>
		/// Client authentification method
		/// Invokes the OnAuth delegate 
		/// </summary>
		public void Auth()
		{
			// Auth does nothing once a client exists; if setup fails the client is reset so Auth
			// can run again, and the error goes on to the caller.
			if (_client == null)
				try
				{
					_client = new DropNetClient(__apiKey, __appSecret);
					_client.UseSandbox = true;
					String url = _client.GetTokenAndBuildUrl("https://" + _redirectUrl);
					_onAuth(url, _redirectUrl, GetAccessToken);
				}
				catch { _client = null; throw; }
		}

		protected void GetAccessToken()
		{
			// The request is asynchronous; the login is stored whenever it arrives, and errors are
			// ignored, so Wait keeps waiting until its timeout.
			_client.GetAccessTokenAsync(login => _userLogin = login, ex => { /* Do nothing */ });
		}

		protected Boolean isAuthorized { get { return _userLogin != null; } }

		protected virtual void Wait()
		{
			for (Int32 iLoop = 0; iLoop < __waitLoopLimit; ++iLoop)
			{
				// This Wait only checks for the login and relies on the onAuth callback having
				// started GetAccessToken.
				if (_userLogin != null)
					return;
				Thread.Sleep(__waitTimeoutMs);
			}
			// With the current constants the limit is 60 * 1000 = 60000 ms.
			throw new DropBoxAuthException("Authentification wait timeout exceeded [" + __waitLoopLimit * __waitTimeoutMs + " ms]");
		}

		#endregion Authorization

		#region Data transfer

		/// <summary>
		/// Uploads <paramref name="stream"/> to DropBox.com service instance
		/// </summary>
		/// <param name="path">File path to upload data to</param>
		/// <param name="stream">Input stream to upload as a file</param>
		public void UploadStream(String path, Stream stream)
		{
			// Wait throws DropBoxAuthException if no login arrives in time, so no upload happens.
			Wait();
			// The file goes into the root folder "/" under the given path as its name.
			_client.UploadFile("/", path, stream);
		}

		/// <summary>
		/// Downloads data stream from a DropBox.com instance
		/// </summary>
		/// <param name="path">File path to download from</param>
		/// <returns>Returns downloaded file stream</returns>
		public Stream DownloadStream(String path)
		{
			Wait();
			// The whole file is read into memory before the stream is returned.
			return new MemoryStream(_client.GetFile(path));
		}

		#endregion Data transfer
	}

	/// <summary>
	/// Console implementation of DropBox client
	/// </summary>
	public class DropBoxClientConsole : DropBoxClient
	{
		protected DropBoxClientConsole(String redirectUrl, OnAuthDelegate onAuth) : base(redirectUrl, onAuth) { }

		protected override void Wait()
		{
			// A token is requested before the first check and again after each sleep, so one
			// granted later is picked up; that makes up to 61 requests.
			GetAccessToken();
			for (Int32 iLoop = 0; iLoop < __waitLoopLimit; ++iLoop)
			{
				if (isAuthorized)
					return;
				Thread.Sleep(__waitTimeoutMs);
				GetAccessToken();
			}
			throw new DropBoxAuthException("Authentification wait timeout exceeded [" + __waitLoopLimit * __waitTimeoutMs + " ms]");
		}
	}

	public class DropBoxException : Exception
	{
		public DropBoxException(String message) : base(message) { }
	}

	public class DropBoxAuthException : DropBoxException
	{
		public DropBoxAuthException(String message) : base(message) { }
	}
}
