// The library's example: uploads each file named on the command line and prints what comes back.
namespace DropBoxClient.Example
{
	using System;
	using System.IO;
	using System.Net.Http;

	public class Program
	{
		public static void Main(String[] args)
		{
			DropBoxClient client = DropBoxClient.Initialize<DropBoxClientConsole>("localhost/", (url, redirectUrl, callback) =>
			{
				// Plays the browser; the redirect isn't followed, as nothing listens at https://localhost/
				using (HttpClient browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
					browser.GetAsync(url).Wait();
			});
			client.Auth();
			foreach (String file in args)
			{
				String name = Path.GetFileName(file);
				using (FileStream stream = File.OpenRead(file))
					client.UploadStream(name, stream);
				Console.WriteLine(new StreamReader(client.DownloadStream(name)).ReadToEnd());
			}
		}
	}
}
