using System.IO;

namespace Aldabex.PollStudio.Helpers
{
	public static class AsposeUtil
	{
		// sets the Aspose.Cells licence when a licence file is deployed beside the web root; none ships
		public static void SetAsposeLic()
		{
			var path = FileUtil.JoinPaths(FileUtil.BaseDir, "Aspose.Cells.lic");
			if (File.Exists(path))
				new Aspose.Cells.License().SetLicense(path);
		}
	}
}
