// Stands in for the maker's protocol library: the patient information sent with exam data.
using System;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Messages.Report
{
    public class ReportPatientInfoMessage1 : Message
    {
        public string Id { get; set; }

        public string PatientId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime? Birthday { get; set; }

        public bool? IsMale { get; set; }

        public float? Height { get; set; }

        public float? Weight { get; set; }

        public ReportPatientGYNInfoMessage PatientGynInfo { get; set; }

        public ReportPatientOBInfoMessage PatientObInfo { get; set; }

        public ReportPatientURInfoMessage PatientUrInfo { get; set; }

        public PatientAnimalDetailMessage AnimalDetail { get; set; }

        public static ReportPatientInfoMessage1 Convert(Message message) { return message as ReportPatientInfoMessage1; }
    }

    public class ReportPatientURInfoMessage : Message
    {
        public float? PPSACoefficient { get; set; }

        public float? PSA { get; set; }

        public static ReportPatientURInfoMessage Convert(Message message) { return message as ReportPatientURInfoMessage; }
    }

    public class ReportPatientGYNInfoMessage : Message
    {
        public int? AB { get; set; }

        public string Ectopic { get; set; }

        public int? Gravida { get; set; }

        public DateTime? LMP { get; set; }

        public int? Para { get; set; }

        public static ReportPatientGYNInfoMessage Convert(Message message) { return message as ReportPatientGYNInfoMessage; }
    }

    public class ReportPatientOBInfoMessage : Message
    {
        public int? AB { get; set; }

        public string Ectopic { get; set; }

        public int? Gravida { get; set; }

        public DateTime? LMP { get; set; }

        public int? Para { get; set; }

        public int? FetusNumber { get; set; }

        public DateTime? BBT { get; set; }

        public DateTime? EstimateDueDate { get; set; }

        public int? GestationalAge { get; set; }

        public int? GestationalAgeOrigin { get; set; }

        public static ReportPatientOBInfoMessage Convert(Message message) { return message as ReportPatientOBInfoMessage; }
    }

    public class PatientAnimalDetailMessage : Message
    {
        public string Species { get; set; }

        public string Owner { get; set; }

        public string Breed { get; set; }

        public static PatientAnimalDetailMessage Convert(Message message) { return message as PatientAnimalDetailMessage; }
    }
}
