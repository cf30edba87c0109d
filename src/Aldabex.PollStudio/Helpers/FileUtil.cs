using System;
using System.IO;
using System.Linq;

namespace Aldabex.PollStudio.Helpers
{
	public static class FileUtil
	{
		// the web root: Files/, Temp/ and Data/ sit under it
		public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

		public static string FilesDir => JoinPaths(BaseDir, "Files");

		public static string JoinPaths(params string[] paths) => Path.Combine(paths.Where(x => !string.IsNullOrEmpty(x)).ToArray());

		public static string GetInterviewFilesDir(string surveyCode)
		{
			var dir = JoinPaths(FilesDir, surveyCode, "InterviewFiles");
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
