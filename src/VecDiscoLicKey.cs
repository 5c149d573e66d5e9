using System;
using System.Runtime.InteropServices;
namespace VNConfigUtils
{
    /// <summary>
    /// Native entry point only. The library loads on the first call to TransGeogPt, not at startup,
    /// so a missing DLL at the fixed path surfaces then as a DllNotFoundException. sGridFile is
    /// marshalled as an ANSI string by default. A zero lDirection means geodetic to grid, and any
    /// other value goes the other way. All four ref doubles are written back, so whatever the
    /// caller put in them is replaced.
    /// </summary>
    class VecDiscoLicKey
    {
        /// <summary>
        /// Transforms coordinates from one projection to another.
        /// </summary>
        /// <param name="sGridFile">The full path to the grid file on disk</param>
        /// <param name="lDirection">
        /// If converting from Geodetic to Grid, pass in GEODTIC_TO_GRID (defined in C), other wise pass
        /// GRID_TO_GEODTIC (or any non-zero value).
        /// </param>
        /// <param name="dLat">
        /// If converting from Geodetic to Grid, enter the latitude in decimal degree format. If the direction
        /// is grid to geodetic, the pass in the "grid" type coordinate. If the direction 
        /// is gridling to a projection coordinate system, you enter the values that you are converting.
        /// </param>
        /// <param name="dLong">
        /// If converting from Geodetic to Grid, enter the Longitude in decimal degree format. If the direction
        /// is grid to geodetic, the pass in the "grid" type coordinate. If the direction 
        /// is gridling to a projection coordinate system, you enter the values that you are converting.
        /// </param>
        /// <param name="pdLatNew">
        /// If converting from Geodetic to Grid, this value contains the converted latitude or longitude value,
        /// otherwise it acts as the returned latitude coordinate.
        /// </param>
        /// <param name="pdLongNew">
        /// If converting from Geodetic to Grid, this value contains the converted latitude or longitude value, 
        /// otherwise it acts as the returned longitude coordinate.
        /// </param>
        /// <param name="pdLatAcc">
        /// Returned maximum propogeted positional accuracy of the transformation. Accuracy values are only
        /// computed for transformations performed from geodetic to grid coordinates. For all other operations,
        /// a value of -1 is returned in this field.
        /// </param>
        /// <param name="pdLongAcc">
        /// Returned maximum propogeted positional accuracy of the transformation. Accuracy values are only
        /// computed for transformations performed from geodetic to grid coordinates. For all other operations,
        /// a value of -1 is returned in this field.
        /// </param>
        [DllImport(@"V:\Main\Dlls\References\JavaKey.dll", EntryPoint = "TransGeogPt")]
        public static extern Int64 TransGeogPt(string sGridFile, Int64 lDirection, double dLat, double dLong, ref double pdLatNew, ref double pdLongNew, ref double pdLatAcc, ref double pdLongAcc);

    }
}
