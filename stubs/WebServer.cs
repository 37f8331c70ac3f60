// Stand-in for the maker's web server library (ALBELOR.Net, ALBELOR.UI.Web), which is not published:
// only what Server and Program call, served by System.Net.HttpListener.
using ALBELOR.UI.Web;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ALBELOR.Net
{
	public enum HttpCompressionModes
	{
		None,
		GZip
	}

	public class HttpRequest
	{
		public static int MinCompressionSize;

		public readonly string RootPath;

		public readonly string FileName;

		public readonly string Parameters;

		public readonly string RemoteIP;

		public readonly HttpCompressionModes AcceptCompression;

		// RootPath and FileName stay URL-encoded; Server decodes them.
		public HttpRequest(HttpListenerRequest request)
		{
			string[] parts = request.RawUrl.Split('?', 2);
			int fileStart = parts[0].LastIndexOf('/') + 1;
			RootPath = parts[0].Substring(0, fileStart);
			FileName = parts[0].Substring(fileStart);
			Parameters = parts.Length > 1 ? parts[1] : null;
			RemoteIP = request.RemoteEndPoint.Address.ToString();
			if ((request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
			{
				AcceptCompression = HttpCompressionModes.GZip;
			}
		}
	}

	public class HttpResponse
	{
		private static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();

		public byte[] Content = Array.Empty<byte>();

		public HttpCompressionModes Compression;

		public bool NoCache;

		public string ContentType = "application/octet-stream";

		public HttpResponse()
		{
		}

		public HttpResponse(string text) : this(Encoding.UTF8.GetBytes(text), HttpCompressionModes.None, false)
		{
			ContentType = "text/plain; charset=utf-8";
		}

		public HttpResponse(byte[] content, HttpCompressionModes compression, bool noCache)
		{
			Content = content;
			Compression = compression;
			NoCache = noCache;
		}

		public void AddMimeContent(HttpRequest request, Stream content)
		{
			using (content)
			{
				MemoryStream memoryStream = new MemoryStream();
				content.CopyTo(memoryStream);
				Content = memoryStream.ToArray();
			}
			ContentType = ContentTypes.TryGetContentType(request.FileName, out string type) ? type : ContentType;
		}
	}

	public class SimpleFileStream : FileStream
	{
		public SimpleFileStream(string path) : base(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
		{
		}
	}

	public static class HttpServer
	{
		public static void Run(string url, Func<HttpHandlerArgs, bool> handler)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				Task.Run(() => Answer(context, handler));
			}
		}

		// No response gives 404 and an exception 500 with its message.
		private static void Answer(HttpListenerContext context, Func<HttpHandlerArgs, bool> handler)
		{
			HttpListenerResponse response = context.Response;
			HttpHandlerArgs args = new HttpHandlerArgs();
			try
			{
				args.Request = new HttpRequest(context.Request);
				if (!handler(args) || args.Response == null)
				{
					response.StatusCode = 404;
					args.Response = new HttpResponse("not found");
				}
			}
			catch (Exception exception)
			{
				response.StatusCode = 500;
				args.Response = new HttpResponse(exception.Message);
			}
			HttpResponse result = args.Response;
			response.ContentType = result.ContentType;
			if (result.Compression == HttpCompressionModes.GZip)
			{
				response.AddHeader("Content-Encoding", "gzip");
			}
			if (result.NoCache)
			{
				response.AddHeader("Cache-Control", "no-cache");
			}
			response.ContentLength64 = result.Content.Length;
			response.OutputStream.Write(result.Content);
			response.Close();
		}
	}
}

namespace ALBELOR.UI.Web
{
	public class HttpHandlerArgs
	{
		public ALBELOR.Net.HttpRequest Request;

		public ALBELOR.Net.HttpResponse Response;
	}
}
