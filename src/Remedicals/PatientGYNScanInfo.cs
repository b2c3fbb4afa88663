/*
 * Carries optional GYN values for a scan's patient info; every field is nullable and the
 * constructor sets none of them.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public class PatientGYNScanInfo
    {
        public int? AB { get; set; }

        public string Ectopic { get; set; }

        public int? Gravida { get; set; }

        public DateTime? LMP { get; set; }

        public int? Para { get; set; }

        public PatientGYNScanInfo()
        {
        }
    }
}
