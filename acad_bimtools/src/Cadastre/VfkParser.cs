/*
 * Reads the units and origin options from the file argument's parameters, falling back to units 1
 * and no centred origin, and passes them with the downloaded file path to a native VFK parsing
 * routine whose bool result is returned.
 */
using acad_bimtools.Common;
using System.Runtime.InteropServices;


namespace acad_bimtools.Cadastre
{
    public class VfkParser
    {
        [DllImport("SolveRia_Common.dll", EntryPoint = "CadastreTools_ParseVfk", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CadastreTools_ParseVfk([MarshalAs(UnmanagedType.LPWStr)]string aVfkFileFullPath, int aUnits = 1, bool aOriginAtCentre = false);

        public bool CreateSvg(ExtractedFileArg vfkFile)
        {
            string vfkPath = vfkFile.DownloadFile;
            int units = 1;
            bool originAtCentre = false;
            if (vfkFile.Parameters != null)
            {
                // A null or non-integer "units" value, such as "2.5", falls back to 1, because
                // TryParse zeroes its output on failure.
                if (!int.TryParse(vfkFile.Parameters["units"], out units))
                {
                    units = 1;
                }
                // Only the exact string "1" puts the origin at the centre; any other value,
                // including "true", leaves it off.
                originAtCentre = vfkFile.Parameters["origin"] == "1";
            }
            return CadastreTools_ParseVfk(vfkPath, units, originAtCentre);
        }
    }
}
