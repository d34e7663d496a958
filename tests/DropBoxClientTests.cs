/*
 * Runs the in-memory stub server on a background thread once for the whole class and waits until
 * its port accepts connections, then clears the client's static instance before each test so every
 * test starts from a fresh Initialize. Each test plays the browser by fetching the authorize URL
 * without following the redirect, which the stub server takes as the account holder's approval.
 */
namespace DropBoxClient.Tests
{
	using System;
	using System.IO;
	using System.Net.Http;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Threading;
	using Xunit;

	public class DropBoxClientTests
	{
		static DropBoxClientTests()
		{
			new Thread(() => DropboxServer.Program.Main(new String[0])) { IsBackground = true }.Start();
			// Tries a TCP connection to port 8081 up to 100 times, 100 ms apart (about ten
			// seconds), and gives up silently after the last try.
			for (Int32 i = 0; i < 100; ++i)
				try { new TcpClient("localhost", 8081).Dispose(); break; }
				catch (SocketException) { Thread.Sleep(100); }
		}

		public DropBoxClientTests()
		{
			// xUnit builds a new instance for each test, so this runs before every test and stops
			// an earlier test's client being handed back by Initialize.
			typeof(DropBoxClient).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		private static void OpenBrowser(String url)
		{
			using (HttpClient browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
				browser.GetAsync(url).Wait();
		}

		private static Byte[] Download(DropBoxClient client, String path)
		{
			return ((MemoryStream)client.DownloadStream(path)).ToArray();
		}

		[Fact]
		public void ConsoleClientGetsTokenItselfAndKeepsFiles()
		{
			String handed = null;
			DropBoxClient client = DropBoxClient.Initialize<DropBoxClientConsole>("localhost/", (url, redirectUrl, callback) => OpenBrowser(handed = url));
			client.Auth();
			Assert.Contains("oauth_callback=" + Uri.EscapeDataString("https://localhost/"), handed);
			client.UploadStream("a.bin", new MemoryStream(new Byte[] { 0, 255, 10 }));
			client.UploadStream("b.txt", new MemoryStream(new Byte[] { 66 }));
			Assert.Equal(new Byte[] { 0, 255, 10 }, Download(client, "a.bin"));
			Assert.Equal(new Byte[] { 66 }, Download(client, "b.txt"));
			Assert.True(DropBoxClient.IsInitialized);
			// A second Initialize, with another type and a null callback, is expected to return
			// the first client.
			Assert.Same(client, DropBoxClient.Initialize<DropBoxClient>("other/", null));
			Assert.Same(client, DropBoxClient.Instance);
		}

		[Fact]
		public void ClientWaitsForTheCallback()
		{
			DropBoxClient client = DropBoxClient.Initialize<DropBoxClient>("localhost/", (url, redirectUrl, callback) => { OpenBrowser(url); callback(); });
			client.Auth();
			client.UploadStream("c.txt", new MemoryStream(new Byte[] { 67 }));
			Assert.Equal(new Byte[] { 67 }, Download(client, "c.txt"));
		}

		[Fact]
		public void FailedAuthCanRunAgainAndThenDoesNothing()
		{
			Int32 calls = 0;
			DropBoxClient client = DropBoxClient.Initialize<DropBoxClient>("localhost/", (url, redirectUrl, callback) => ++calls);
			String address = Environment.GetEnvironmentVariable("DROPBOX_URL");
			// Nothing listens on port 1, so getting the request token fails; the test expects this
			// before the browser delegate is ever called, and a later Auth to call it once, with a
			// third Auth doing nothing.
			Environment.SetEnvironmentVariable("DROPBOX_URL", "http://localhost:1/");
			Assert.Throws<HttpRequestException>(() => client.Auth());
			Environment.SetEnvironmentVariable("DROPBOX_URL", address);
			Assert.Equal(0, calls);
			client.Auth();
			client.Auth();
			Assert.Equal(1, calls);
		}

		[Fact]
		public void NobodyApprovesThrowsAfterAMinute()
		{
			// The delegate never fetches the authorize URL, so the request token is never
			// approved.
			DropBoxClient client = DropBoxClient.Initialize<DropBoxClientConsole>("localhost/", (url, redirectUrl, callback) => { });
			client.Auth();
			Assert.Throws<DropBoxAuthException>(() => client.UploadStream("d.txt", new MemoryStream()));
		}
	}
}
