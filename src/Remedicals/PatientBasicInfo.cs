/*
 * Holds the patient identity and gender that Remedical turns into an AddRecordRequest when it
 * creates an exam record on the server.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public class PatientBasicInfo
    {
        public string Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime? Birthday { get; set; }

        public PatientGenderType GenderType { get; set; }

        /// <summary>
        /// Strings start empty rather than null and gender starts as Unassigned; Birthday stays
        /// null until set.
        /// </summary>
        public PatientBasicInfo()
        {
            Id = String.Empty;
            FirstName = String.Empty;
            LastName = String.Empty;
            GenderType = PatientGenderType.Unassigned;
        }
    }
}
