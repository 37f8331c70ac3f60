/*
 * Starts the whole updater in-process for each test on a free loopback port, over a fresh temp
 * tree holding base/sub/a.txt, base/sub/deep/b.json and a sibling basex/x.txt outside the base. It
 * then checks the answers over HTTP. The tests cover plain and gzip downloads, JSON and
 * tab-separated listings, cached results until a Reload request, refused paths, and a custom
 * prefix with its console trace.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace ALBELOR.Updater
{
	public class ServerTests
	{
		private const string Hello = "b1946ac92492d2347c6235b4d2611184";

		private readonly string Base = Directory.CreateTempSubdirectory().FullName + "/base/";

		public ServerTests()
		{
			Directory.CreateDirectory(Base + "sub/deep");
			// basex begins with the same letters as base, so a path that only starts with the base
			// folder's string still lies outside it.
			Directory.CreateDirectory(Base + "../basex");
			File.WriteAllText(Base + "sub/a.txt", "hello\n");
			File.WriteAllText(Base + "sub/deep/b.json", "{}");
			File.WriteAllText(Base + "../basex/x.txt", "x");
		}

		private async Task<HttpClient> Start(params string[] prefix)
		{
			// Port 0 lets the OS choose a free port, which is then released so Main can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
			listener.Stop();
			// Main never returns while the server runs, so it is started on the thread pool and
			// not awaited.
			_ = Task.Run(() => Program.Main(new[] { Base, url }.Concat(prefix).ToArray()));
			HttpClient client = new HttpClient { BaseAddress = new Uri(url) };
			// Any response at all, even 404, means the listener is up. Attempts 0 to 99 retry
			// after 100 ms, and the failure of attempt 100 propagates.
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					await client.GetAsync("/");
					return client;
				}
				catch (HttpRequestException) when (attempt < 100)
				{
					await Task.Delay(100);
				}
			}
		}

		private static async Task<string> GetGZip(HttpClient client, string path)
		{
			// HttpClient does not decompress by default, so the gzip header stays visible and the
			// body is unpacked by hand.
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "Accept-Encoding", "gzip" } } };
			HttpResponseMessage response = await client.SendAsync(request);
			Assert.Equal("gzip", Assert.Single(response.Content.Headers.ContentEncoding));
			return new StreamReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress)).ReadToEnd();
		}

		[Fact]
		public async Task DownloadsAFile()
		{
			HttpResponseMessage response = await (await Start()).GetAsync("/update/sub/a.txt");
			Assert.Equal("hello\n", await response.Content.ReadAsStringAsync());
			// MediaType drops the charset parameter the server adds.
			Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
			Assert.True(response.Headers.CacheControl.NoCache);
		}

		[Fact]
		public async Task DownloadsAFileCompressed()
		{
			Assert.Equal("hello\n", await GetGZip(await Start(), "/update/sub/a.txt"));
		}

		[Fact]
		public async Task ListsFilesAsJson()
		{
			string json = await (await Start()).GetStringAsync("/update/?ListFiles");
			JToken[] files = JArray.Parse(json).OrderBy(f => (string)f["Path"]).ToArray();
			Assert.Equal(new[] { "sub/a.txt", "sub/deep/b.json" }, files.Select(f => (string)f["Path"]));
			Assert.Equal(Hello, (string)files[0]["MD5Hash"]);
			Assert.Equal(6, (long)files[0]["Length"]);
			// Checks that the JSON is indented.
			Assert.Contains("\n  {", json);
		}

		[Fact]
		public async Task EnumeratesFilesAsLines()
		{
			// Lines are sorted because the enumeration order is not fixed. Paths are relative to
			// the requested folder, so "a.txt" is given rather than "sub/a.txt".
			string[] lines = (await (await Start()).GetStringAsync("/update/sub/?EnumFiles")).Split('\n').Order().ToArray();
			Assert.Equal($"a.txt\t{Hello}\t6\t{File.GetLastWriteTimeUtc(Base + "sub/a.txt"):O}", lines[0]);
			Assert.StartsWith("deep/b.json\t", lines[1]);
		}

		[Fact]
		public async Task KeepsWhatItReadUntilReload()
		{
			HttpClient client = await Start();
			await client.GetStringAsync("/update/sub/?EnumFiles");
			await GetGZip(client, "/update/sub/a.txt");
			// "changed" is 7 bytes, against 6 for the original content.
			File.WriteAllText(Base + "sub/a.txt", "changed");
			// Both the listing and the gzipped body still reflect the old content, because the
			// server keeps what it has already read.
			Assert.Contains(Hello, await client.GetStringAsync("/update/sub/?EnumFiles"));
			Assert.Equal("hello\n", await GetGZip(client, "/update/sub/a.txt"));
			Assert.Equal("reload triggered", await client.GetStringAsync("/update/?Reload"));
			Assert.Contains("\t7\t", await client.GetStringAsync("/update/sub/?EnumFiles"));
			Assert.Equal("changed", await GetGZip(client, "/update/sub/a.txt"));
		}

		[Fact]
		public async Task RefusesAndKeepsServing()
		{
			HttpClient client = await Start();
			foreach (string path in new[] { "update/../basex/x.txt", "update/..%2Fbasex/x.txt", "basex/x.txt" })
			{
				// Disabling canonicalization stops Uri from collapsing "../" or decoding "%2F"
				// before the request is sent.
				HttpResponseMessage response = await client.GetAsync(new Uri(client.BaseAddress + path, new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true }));
				Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
				// Each refusal comes back as a 500 whose body is one of the two messages.
				Assert.Matches("^(unable to leave base dir via ../basex/|path /basex/ has to start with /update/)", await response.Content.ReadAsStringAsync());
			}
			// A missing file inside the base gives 404, not 500, and the server keeps answering
			// after the errors.
			Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/update/sub/missing.txt")).StatusCode);
			Assert.Equal("hello\n", await client.GetStringAsync("/update/sub/a.txt"));
		}

		[Fact]
		public async Task StartsWithAPrefixAndTraces()
		{
			StringWriter console = new StringWriter();
			// This has to come before Start, because the ConsoleTraceListener that Main adds takes
			// Console.Out when it is created.
			Console.SetOut(console);
			// The third argument replaces the "/update/" prefix that the other tests use.
			Assert.Equal("hello\n", await (await Start("/files/")).GetStringAsync("/files/sub/a.txt"));
			Assert.Contains($"init albelor.updater.server on {Base} for prefix /files/", console.ToString());
			Assert.Contains($"updater get {Base}sub/a.txt for 127.0.0.1", console.ToString());
		}
	}
}
