/*
 * Describes the patient attached to one scan: identity, measurements, creation time and optional
 * OB, GYN, UR and animal sections. When a scan has no exam record id yet, Remedical's uploader
 * reads the identity fields and IsMale from it to create the record.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public class PatientScanInfo
    {
        public string PatientId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime? Birthday { get; set; }

        /// <summary>
        /// Null means the gender is unknown, and the uploader then creates the exam record with
        /// gender Unassigned.
        /// </summary>
        public bool? IsMale { get; set; }

        public float? Height { get; set; }

        public float? Weight { get; set; }

        public DateTime CreateTime { get; set; }

        public PatientOBScanInfo PatientObInfo { get; set; }

        public PatientGYNScanInfo PatientGynInfo { get; set; }

        public PatientURScanInfo PatientUrInfo { get; set; }

        public AnimalDetail AnimalDetail { get; set; }

        public PatientScanInfo()
        {
        }
    }

    public class AnimalDetail
    {
        public string Species { get; set; }

        public string Owner { get; set; }

        public string Breed { get; set; }

        public AnimalDetail()
        {
        }
    }
}
