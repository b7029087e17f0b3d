/*
 * Carries an input file path and optional named string parameters.
 */
using System.Collections.Specialized;

namespace acad_bimtools.Common
{
    public class ExtractedFileArg
    {
        public string DownloadFile { get; set; }

        public NameValueCollection Parameters { get; set; }
    }
}
