/*
 * Extends the GYN values with OB fields for fetus count, dates and gestational age;
 * PatientScanInfo.PatientObInfo holds it, and every added field is nullable.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public class PatientOBScanInfo : PatientGYNScanInfo
    {
        public int? FetusNumber { get; set; }

        public DateTime? BBT { get; set; }

        public DateTime? EstimateDueDate { get; set; }

        public int? GestationalAge { get; set; }

        public int? GestationalAgeOrigin { get; set; }

        public PatientOBScanInfo()
        {
        }
    }
}
