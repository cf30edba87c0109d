using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Http;

namespace Aldabex.PollStudio.Helpers
{
	/// <summary>
	/// Builds paths under the folder the program runs from, and rejects any request path part that
	/// would climb out of the folder before it.
	/// </summary>
	public static class FileUtil
	{
		// the web root: Files/, Temp/ and Data/ sit under it
		public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

		public static string FilesDir => JoinPaths(BaseDir, "Files");

		// Path.Combine, each part kept inside the folder before it: a part that leaves it (a "..", a rooted path) answers 400
		public static string JoinPaths(params string[] paths)
		{
			var path = Path.GetFullPath(paths[0]);
			foreach (var part in paths.Skip(1).Where(x => !string.IsNullOrEmpty(x)))
			{
				// The separator added to both sides stops a sibling such as Files2 from passing as
				// inside Files. It also lets a part that resolves to the folder itself (".") pass.
				var dir = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				path = Path.GetFullPath(Path.Combine(dir, part));
				if (!(path + Path.DirectorySeparatorChar).StartsWith(dir, StringComparison.Ordinal))
					throw new HttpResponseException(HttpStatusCode.BadRequest);
			}
			return path;
		}

		public static string GetInterviewFilesDir(string surveyCode)
		{
			var dir = JoinPaths(FilesDir, surveyCode, "InterviewFiles");
			// This is a no-op when the folder already exists, so every call can make sure the
			// folder is there.
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
