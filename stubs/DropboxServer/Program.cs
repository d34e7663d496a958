// Stand-in for the Dropbox API server, which can't be reached from here: request tokens, an
// authorization page that approves at once, access tokens and files, all kept in memory.
namespace DropboxServer
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text;

	public class Program
	{
		public static void Main(String[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("DROPBOX_URL") ?? "http://localhost:8081/");
			listener.Start();
			// Request token -> approved by the account holder
			Dictionary<String, Boolean> requestTokens = new Dictionary<String, Boolean>();
			HashSet<String> accessTokens = new HashSet<String>();
			Dictionary<String, Byte[]> files = new Dictionary<String, Byte[]>();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				HttpListenerResponse response = context.Response;
				String path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
				String token = context.Request.QueryString["oauth_token"] ?? "";
				String newToken = Guid.NewGuid().ToString("N");
				Byte[] body = new Byte[0];
				Boolean approved;
				if (path == "/1/oauth/request_token")
				{
					requestTokens[newToken] = false;
					// Tokens are bare text here; Dropbox's OAuth 1 endpoints answer with
					// form-encoded oauth_token and oauth_token_secret.
					body = Encoding.ASCII.GetBytes(newToken);
				}
				else if (path == "/1/oauth/authorize" && requestTokens.ContainsKey(token))
				{
					requestTokens[token] = true;
					response.Redirect(context.Request.QueryString["oauth_callback"]);
				}
				else if (path == "/1/oauth/access_token" && requestTokens.TryGetValue(token, out approved) && approved)
				{
					requestTokens.Remove(token);
					accessTokens.Add(newToken);
					body = Encoding.ASCII.GetBytes(newToken);
				}
				else if (!accessTokens.Contains(token))
					response.StatusCode = 401;
				else if (context.Request.HttpMethod == "PUT" && path.StartsWith("/1/files_put/"))
				{
					MemoryStream stream = new MemoryStream();
					context.Request.InputStream.CopyTo(stream);
					files[path.Substring(13)] = stream.ToArray();
				}
				else if (!path.StartsWith("/1/files/") || !files.TryGetValue(path.Substring(9), out body))
				{
					response.StatusCode = 404;
					body = new Byte[0];
				}
				// An upload gets an empty body, unlike Dropbox, which returns file metadata as
				// JSON.
				response.Close(body, false);
			}
		}
	}
}
