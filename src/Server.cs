/*
 * Serves files under a base directory over HTTP, answering file downloads and two listing queries.
 * HandleRequest maps the request path after the prefix onto the base directory and rejects any
 * result outside it. It then acts on the query parameters: Reload builds new caches, ListFiles and
 * EnumFiles return a listing, and anything else returns the file. The file is gzip-compressed when
 * the client accepts gzip. The three caches are keyed by full path and built around the static
 * producer methods below.
 */
using ALBELOR.Net;
using ALBELOR.Sys;
using ALBELOR.UI.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Timers;

namespace ALBELOR.Updater
{
	public class Server
	{
		private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
		{
			Formatting = Formatting.Indented,
			DefaultValueHandling = DefaultValueHandling.Ignore
		};
		private Cache<string, string> EnumCache;

		private Cache<string, string> ListCache;

		private Cache<string, byte[]> CompressCache;

		private string BaseDir;

		public readonly string HandlerPrefix = "/update/";

		public Server(string baseDir, string handlerPrefix = null)
		{
			InitCaches();
			// A negative minimum compression size is replaced by int.MaxValue.
			if (HttpRequest.MinCompressionSize < 0)
			{
				HttpRequest.MinCompressionSize = int.MaxValue;

				System.Diagnostics.Trace.WriteLine($"warning: switching on httprequest.mincompressionsize to {HttpRequest.MinCompressionSize}");
			}
			BaseDir = Path.GetFullPath(baseDir);
			// The trailing separator keeps the StartsWith check in HandleRequest from matching a
			// sibling folder that shares the prefix. For example, base /srv/upd/ does not match
			// /srv/updates/a.
			if (!BaseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				BaseDir = BaseDir + Path.DirectorySeparatorChar;
			}
			if (handlerPrefix != null)
			{
				HandlerPrefix = handlerPrefix;
			}
			System.Diagnostics.Trace.WriteLine("init albelor.updater.server on " + BaseDir + " for prefix " + HandlerPrefix);
		}

		private void InitCaches()
		{
			EnumCache = new Cache<string, string>(EnumFiles);
			ListCache = new Cache<string, string>(ListFiles);
			CompressCache = new Cache<string, byte[]>(GZipFile);
		}

		public bool HandleRequest(HttpHandlerArgs args)
		{
			HttpRequest request = args.Request;
			string rootPath = request.RootPath;
			if (!rootPath.StartsWith(HandlerPrefix))
			{
				throw new Exception("path " + rootPath + " has to start with " + HandlerPrefix);
			}
			// Both parts are URL-decoded and then normalised by GetFullPath, so ".." segments
			// collapse before the base-dir check. For example, a path of "../etc/" resolves above
			// BaseDir and throws.
			string path = WebUtility.UrlDecode(rootPath.Substring(HandlerPrefix.Length));
			string fileName = WebUtility.UrlDecode(request.FileName);
			string fullPath = Path.GetFullPath(Path.Combine(BaseDir + path, fileName));
			if (!fullPath.StartsWith(BaseDir))
			{
				throw new Exception($"unable to leave base dir via {path} [{rootPath}]");
			}
			string remoteIP = request.RemoteIP;
			string parameters = request.Parameters;
			// Parameters are compared case-insensitively. Reload swaps in new cache instances and
			// clears the FileDescriptor cache.
			if (string.Equals(parameters, "Reload", StringComparison.InvariantCultureIgnoreCase))
			{
				InitCaches();
				FileDescriptor.ClearCache();
				args.Response = new HttpResponse("reload triggered");
				return true;
			}
			if (string.Equals(parameters, "ListFiles", StringComparison.InvariantCultureIgnoreCase))
			{
				string content = ListCache[fullPath];
				args.Response = new HttpResponse(content);
				return true;
			}
			if (string.Equals(parameters, "EnumFiles", StringComparison.InvariantCultureIgnoreCase))
			{
				string content = EnumCache[fullPath];
				args.Response = new HttpResponse(content);
				return true;
			}
			System.Diagnostics.Trace.WriteLine("updater get " + fullPath + " for " + remoteIP);
			// If no file exists at fullPath, true is still returned and args.Response is left as
			// it was.
			if (File.Exists(fullPath))
			{
				if (request.AcceptCompression == HttpCompressionModes.GZip)
				{
					// Compressed bytes are taken from CompressCache by full path instead of being
					// compressed per request.
					args.Response = new HttpResponse(CompressCache[fullPath], HttpCompressionModes.GZip, true);
				}
				else
				{
					HttpResponse httpResponse = new HttpResponse();
					SimpleFileStream content = new SimpleFileStream(fullPath);
					httpResponse.AddMimeContent(request, content);
					httpResponse.NoCache = true;
					args.Response = httpResponse;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns an empty array when the file is missing.
		/// </summary>
		private static byte[] GZipFile(string filePath)
		{
			if (!File.Exists(filePath))
			{
				return Array.Empty<byte>();
			}
			DateTime start = DateTime.UtcNow;
			using (FileStream fileStream = File.OpenRead(filePath))
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					using (GZipStream destination = new GZipStream(memoryStream, CompressionLevel.Optimal))
					{
						fileStream.CopyTo(destination);
						// Closing the GZipStream writes the gzip trailer before ToArray. Without
						// it the returned bytes would be incomplete.
						destination.Close();
						TimeSpan elapsed = DateTime.UtcNow - start;
						byte[] result = memoryStream.ToArray();
						System.Diagnostics.Trace.WriteLine($"gzip {filePath} {fileStream.Position} => {result.Length} in {elapsed.TotalSeconds:N1} s");
						return result;
					}
				}
			}
		}

		private static FileDescriptor[] GetFiles(string path)
		{
			System.Diagnostics.Trace.WriteLine("updater get files in " + path);
			DateTime start = DateTime.UtcNow;
			// Enumerates every file recursively and passes each descriptor through WithBase(path).
			FileDescriptor[] result = (from f in Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(FileDescriptor.FromPath)
			select f.WithBase(path)).ToArray();
			TimeSpan elapsed = DateTime.UtcNow - start;
			System.Diagnostics.Trace.WriteLine($"updater found {result.Length} files with {result.Sum(fd => fd.Length):N0} bytes in {elapsed.TotalMilliseconds:N0} ms");
			return result;
		}

		private static string ListFiles(string path)
		{
			// The JSON is indented, and properties holding default values are omitted.
			return JsonConvert.SerializeObject(GetFiles(path), SerializerSettings);
		}

		private static string EnumFiles(string path)
		{
			FileDescriptor[] files = GetFiles(path);
			// Writes one line per file in the form path, MD5 hash, length and round-trip ("O")
			// write time. The fields are separated by tabs and the lines are joined with the
			// platform newline.
			return string.Join(Environment.NewLine, from f in files
			select $"{f.Path}\t{f.MD5Hash}\t{f.Length}\t{f.LastWriteTime:O}");
		}
	}
}
