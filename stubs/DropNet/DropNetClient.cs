// Stand-in for the DropNet library, which no package registry here serves: only the members that
// src/DropBoxClient.cs calls, speaking plain HTTP to the server at DROPBOX_URL (stubs/DropboxServer).
namespace DropNet
{
	using DropNet.Models;
	using System;
	using System.IO;
	using System.Net.Http;
	using System.Threading.Tasks;

	public class DropNetClient
	{
		private HttpClient _http = new HttpClient();
		private String _requestToken;
		private String _accessToken;

		/// <summary>
		/// Both arguments are ignored here, and requests go to DROPBOX_URL; DropNet keeps the key
		/// and secret to sign each request to Dropbox.
		/// </summary>
		public DropNetClient(String apiKey, String appSecret)
		{
			_http.BaseAddress = new Uri(Environment.GetEnvironmentVariable("DROPBOX_URL") ?? "http://localhost:8081/");
		}

		public Boolean UseSandbox { get; set; }

		private HttpContent Send(HttpMethod method, String uri, HttpContent content)
		{
			return _http.Send(new HttpRequestMessage(method, uri) { Content = content }).EnsureSuccessStatusCode().Content;
		}

		private String FileUri(String action, String path)
		{
			return "1/" + action + "/" + (UseSandbox ? "sandbox/" : "dropbox/") + path.TrimStart('/') + "?oauth_token=" + _accessToken;
		}

		public String GetTokenAndBuildUrl(String callbackUrl)
		{
			_requestToken = Send(HttpMethod.Post, "1/oauth/request_token", null).ReadAsStringAsync().Result;
			return _http.BaseAddress + "1/oauth/authorize?oauth_token=" + _requestToken + "&oauth_callback=" + Uri.EscapeDataString(callbackUrl);
		}

		public void GetAccessTokenAsync(Action<UserLogin> success, Action<Exception> failure)
		{
			Task.Run(() =>
			{
				try
				{
					// A refusal throws before the access token already held is replaced.
					_accessToken = Send(HttpMethod.Post, "1/oauth/access_token?oauth_token=" + _requestToken, null).ReadAsStringAsync().Result;
					success(new UserLogin { Token = _accessToken });
				}
				catch (Exception ex) { failure(ex); }
			});
		}

		public void UploadFile(String path, String filename, Stream stream)
		{
			Send(HttpMethod.Put, FileUri("files_put", path.TrimEnd('/') + "/" + filename), new StreamContent(stream));
		}

		public Byte[] GetFile(String path)
		{
			return Send(HttpMethod.Get, FileUri("files", path), null).ReadAsByteArrayAsync().Result;
		}
	}
}

namespace DropNet.Models
{
	using System;

	public class UserLogin
	{
		public String Token { get; set; }
	}
}
