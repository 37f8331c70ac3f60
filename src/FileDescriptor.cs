/*
 * Describes a file by its path, lowercase hex MD5 of its bytes, length and UTC last write time.
 * Descriptions are cached per full path in one process-wide dictionary, so later edits to a file
 * stay unseen until ClearCache empties it. WithBase hands out a copy whose path is relative to a
 * folder, leaving the cached entry unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace ALBELOR.Sys
{
	public class FileDescriptor
	{
		private static readonly ConcurrentDictionary<string, FileDescriptor> Descriptors = new ConcurrentDictionary<string, FileDescriptor>();

		public string Path { get; set; }

		public string MD5Hash { get; set; }

		public long Length { get; set; }

		public DateTime LastWriteTime { get; set; }

		public static FileDescriptor FromPath(string fullPath)
		{
			// Under concurrent calls for the same path, Read may run more than once, but only one
			// result is stored and returned to all callers.
			return Descriptors.GetOrAdd(fullPath, Read);
		}

		private static FileDescriptor Read(string fullPath)
		{
			FileInfo fileInfo = new FileInfo(fullPath);
			// A missing or unreadable file throws here, and nothing is cached for it.
			using (FileStream fileStream = fileInfo.OpenRead())
			{
				return new FileDescriptor
				{
					Path = fullPath,
					MD5Hash = Convert.ToHexStringLower(MD5.HashData(fileStream)),
					Length = fileInfo.Length,
					LastWriteTime = fileInfo.LastWriteTimeUtc
				};
			}
		}

		public static void ClearCache()
		{
			Descriptors.Clear();
		}

		public FileDescriptor WithBase(string folder)
		{
			FileDescriptor result = (FileDescriptor)MemberwiseClone();
			// For example, folder "/t/base/" and Path "/t/base/sub/a.txt" give "sub/a.txt".
			result.Path = System.IO.Path.GetRelativePath(folder, Path);
			return result;
		}
	}
}
