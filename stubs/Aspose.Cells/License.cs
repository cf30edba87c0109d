// Stand-in (stubs/) for Aspose.Cells, a paid package not used here: only the members PollStudio calls, reading and writing .xlsx through MiniExcel. The licence check stays in force: SetLicense always refuses, and a saved workbook carries an "Evaluation Warning" sheet as an unlicensed one does.
using System;
using System.IO;

namespace Aspose.Cells
{
    public class License
    {
        public void SetLicense(string path) { Refuse(); }
        public void SetLicense(Stream stream) { Refuse(); }

        static void Refuse()
        {
            throw new InvalidOperationException("The license is not valid (stand-in: no licence can be set)");
        }
    }
}
