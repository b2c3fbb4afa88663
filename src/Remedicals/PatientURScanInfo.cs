/*
 * Optional UR values for a scan, held by PatientScanInfo.PatientUrInfo; both may stay null.
 */
namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public class PatientURScanInfo
    {
        public float? PPSACoefficient { get; set; }

        public float? PSA { get; set; }

        public PatientURScanInfo()
        {
        }
    }
}
