/*
 * Passes a downloaded VFK file's path to a native parsing routine, along with units and origin
 * options read from its parameters, and returns that routine's result.
 */
using System;
using System.Runtime.InteropServices;
using acad_bimtools.Common;


namespace acad_bimtools.Cadastre
{
    public class VfkParser
    {
        /// <summary>
        /// Native entry point; the path is marshalled as a UTF-16 wide string.
        /// </summary>
        [DllImport("SolveRia_Common.dll", EntryPoint = "CadastreTools_ParseVfk", CallingConvention = CallingConvention.StdCall)]

        public static extern bool CadastreTools_ParseVfk([MarshalAs(UnmanagedType.LPWStr)]string aVfkFileFullPath, int aUnits = 1, bool aOriginAtCentre = false);

        public Boolean CreateSvg(ExtractedFileArg vfkFile)
        {
            string vfkFileFullPath = vfkFile.DownloadFile;

            Int32 units = 1;
            Boolean originAtCentre = false;

            if (vfkFile.Parameters != null)
            {
                string us = vfkFile.Parameters["units"];
                // A null or non-numeric value such as "mm" leaves units at 1.
                if (!int.TryParse(us, out units))
                    units = 1;

                string oc = vfkFile.Parameters["origin"];
                // Only the exact string "1" sets origin at centre; "true" or "01" do not.
                originAtCentre = oc == "1";
            }


            return CadastreTools_ParseVfk(vfkFileFullPath, units, originAtCentre);
        }

    }
}
