/*
 * Exercises the terminal's work-order feature: the package and doctor lists from the server's
 * data, creating and reading records, refusal of unknown references, paging, filtering, state
 * changes, finding or creating a patient's open record, and collecting medical histories. xUnit
 * builds a new instance for each test and disposes it afterwards, so every test gets its own
 * server and terminal. Create fills in the fixed organization, two packages and appointment, so
 * tests vary only the patient, doctor and histories.
 */
using System;
using System.Linq;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;
using Xunit;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class WorkOrderTests : IDisposable
    {
        private const string Organization = "Riverside Hospital";
        private static readonly DateTime Appointment = new DateTime(2030, 3, 4, 9, 30, 0);

        /// <summary>
        /// Field initializers run before the constructor body, so the server is up before the
        /// constructor calls Builder.
        /// </summary>
        private readonly TestServer _server = new TestServer();
        private readonly IvCloudTerminal _terminal;
        private readonly IWorkOrder _workOrder;

        public WorkOrderTests()
        {
            _terminal = _server.Builder("device-wo").AddFeature(TerminalFeatureType.WorkOrder).Connect();
            _workOrder = _terminal.GetFeature<IWorkOrder>(TerminalFeatureType.WorkOrder);
        }

        public void Dispose()
        {
            // The terminal is disposed before the server it is connected to.
            _terminal.Dispose();
            _server.Dispose();
        }

        private static WorkOrderPatient Patient(string id, string name)
        {
            return new WorkOrderPatient { Id = id, Name = name, Gender = WorkOrderGenderType.Female, Birthday = new DateTime(1990, 5, 6) };
        }

        /// <summary>
        /// Returns the new record's id, or null when the server refuses it; with no histories
        /// passed, params gives an empty array.
        /// </summary>
        private string Create(string patientId, string name, string doctorId = "doctor-01", params PatientMedicalHistory[] histories)
        {
            return _workOrder.CreateWorkOrderRecord(Organization, doctorId, new[] { "package-01", "package-03" }, Appointment, Patient(patientId, name), histories);
        }

        [Fact]
        public void PackagesAndDoctorsComeFromTheDataFile()
        {
            Assert.Equal(new[] { "package-01:Abdominal ultrasound", "package-02:Thyroid ultrasound", "package-03:Obstetric ultrasound" },
                _workOrder.GetDiagnosisPackageSummaries().Select(p => p.Id + ":" + p.Name));
            Assert.Equal(new[] { "doctor-01:Dr. Lin", "doctor-02:Dr. Park" }, _workOrder.GetDoctors().Select(d => d.Id + ":" + d.Name));
        }

        [Fact]
        public void CreatedRecordIsReadBack()
        {
            var id = Create("p-1", "Alice Wong");

            var record = _workOrder.GetWorkOrderRecord(id);
            Assert.Equal(id, record.Id);
            Assert.Equal(Organization, record.OrganizationId);
            Assert.Equal("doctor-01", record.DoctorId);
            Assert.Equal(new[] { "package-01", "package-03" }, record.PackageIds);
            Assert.Equal(Appointment, record.AppointmentTime);
            Assert.Equal(WorkOrderRecordState.Ready, record.State);
            // The DateTime? cast makes the expected tuple's type match the one built from the
            // record, whose Birthday it is compared with.
            Assert.Equal(("p-1", "Alice Wong", WorkOrderGenderType.Female, (DateTime?)new DateTime(1990, 5, 6)),
                (record.Patient.Id, record.Patient.Name, record.Patient.Gender, record.Patient.Birthday));
            // An unknown id reads back as null, whereas an unknown id passed to
            // UpdateWorkOrderRecordState throws InvalidOperationException.
            Assert.Null(_workOrder.GetWorkOrderRecord("no-such-record"));
        }

        [Theory]
        [InlineData("Nowhere Clinic", "doctor-01", "package-01")]
        [InlineData(Organization, "doctor-99", "package-01")]
        [InlineData(Organization, "doctor-01", "package-99")]
        public void CreateIsRefusedForAnUnknownOrganizationDoctorOrPackage(string organization, string doctor, string package)
        {
            // Each case makes exactly one of organization, doctor or package unknown; package-02
            // is valid, so one bad id among good ones refuses the whole record, and nothing is
            // stored.
            Assert.Null(_workOrder.CreateWorkOrderRecord(organization, doctor, new[] { "package-02", package }, Appointment, Patient("p-1", "Alice"), null));
            Assert.Empty(_workOrder.GetWorkOrderRecords(0, 10, null));
        }

        [Fact]
        public void RecordsComePageByPageFromIndexZero()
        {
            var ids = new[] { Create("p-1", "A"), Create("p-2", "B"), Create("p-3", "C") };

            // The first argument is a page number, not a record offset: with three records and
            // size 2, page 0 gives the first two, page 1 the third, and pages 2 and -1 are empty.
            // A null filter and an empty WorkOrderFilter both return records in creation order.
            Assert.Equal(ids.Take(2), _workOrder.GetWorkOrderRecords(0, 2, null).Select(r => r.Id));
            Assert.Equal(ids.Skip(2), _workOrder.GetWorkOrderRecords(1, 2, new WorkOrderFilter()).Select(r => r.Id));
            Assert.Empty(_workOrder.GetWorkOrderRecords(2, 2, null));
            Assert.Empty(_workOrder.GetWorkOrderRecords(-1, 2, null));
        }

        [Fact]
        public void FilterNarrowsByStatePatientNameAndDoctor()
        {
            var alice = Create("p-1", "Alice Wong");
            var bob = Create("p-2", "Bob Wong", "doctor-02");
            var carol = Create("p-3", "Carol Diaz", "doctor-02");
            // Moving Bob to Diagnosing leaves Alice and Carol as the Ready records.
            _workOrder.UpdateWorkOrderRecordState(bob, WorkOrderRecordState.Diagnosing);

            string[] Ids(WorkOrderFilter filter) => _workOrder.GetWorkOrderRecords(0, 10, filter).Select(r => r.Id).ToArray();
            Assert.Equal(new[] { alice, carol }, Ids(new WorkOrderFilter { State = WorkOrderRecordState.Ready }));
            // Lowercase "wong" matches "Alice Wong" and "Bob Wong", so the name match ignores case
            // and takes part of a name.
            Assert.Equal(new[] { alice, bob }, Ids(new WorkOrderFilter { PatientName = "wong" }));
            // An empty PatientName does not narrow; only the doctor condition applies.
            Assert.Equal(new[] { bob, carol }, Ids(new WorkOrderFilter { DoctorId = "doctor-02", PatientName = "" }));
            // Set conditions combine: Bob is the one record that is Diagnosing, named Wong and
            // with doctor-02.
            Assert.Equal(new[] { bob }, Ids(new WorkOrderFilter { State = WorkOrderRecordState.Diagnosing, PatientName = "Wong", DoctorId = "doctor-02" }));
        }

        [Fact]
        public void StateChangeIsKeptAndAnUnknownRecordThrows()
        {
            var id = Create("p-1", "Alice");

            _workOrder.UpdateWorkOrderRecordState(id, WorkOrderRecordState.Executing);
            Assert.Equal(WorkOrderRecordState.Executing, _workOrder.GetWorkOrderRecord(id).State);
            Assert.Throws<InvalidOperationException>(() => _workOrder.UpdateWorkOrderRecordState("no-such-record", WorkOrderRecordState.End));
        }

        [Fact]
        public void GetOrCreateGivesThePatientsOpenRecordElseANewOne()
        {
            var open = Create("p-1", "Alice");

            // Alice's Ready record counts as open, so its id comes back instead of a new one.
            Assert.Equal(open, _workOrder.GetOrCreateWorkOrderRecordId(Patient("p-1", "Alice")));

            var other = _workOrder.GetOrCreateWorkOrderRecordId(Patient("p-2", "Bob"));
            Assert.NotNull(other);
            Assert.NotEqual(open, other);
            // Bob has no record, so one is made under the terminal's organization, the Builder
            // default, and the next call returns that same id.
            Assert.Equal(Organization, _workOrder.GetWorkOrderRecord(other).OrganizationId);
            Assert.Equal(other, _workOrder.GetOrCreateWorkOrderRecordId(Patient("p-2", "Bob")));

            // An End record is no longer open, so the next call makes a new Ready record.
            _workOrder.UpdateWorkOrderRecordState(open, WorkOrderRecordState.End);
            var next = _workOrder.GetOrCreateWorkOrderRecordId(Patient("p-1", "Alice"));
            Assert.NotEqual(open, next);
            Assert.Equal(WorkOrderRecordState.Ready, _workOrder.GetWorkOrderRecord(next).State);
        }

        [Fact]
        public void MedicalHistoriesAreKeptPerPatientFromTheRecords()
        {
            var early = new PatientMedicalHistory { Description = "Appendectomy", RecordTime = new DateTime(2010, 1, 1) };
            var late = new PatientMedicalHistory { Description = "Hypertension", RecordTime = new DateTime(2020, 1, 1) };
            Create("p-1", "Alice", "doctor-01", late);
            Create("p-2", "Bob", "doctor-01", new PatientMedicalHistory { Description = "Asthma", RecordTime = new DateTime(2015, 1, 1) });
            Create("p-1", "Alice", "doctor-02", early);

            // Histories from both of Alice's records are gathered and ordered by RecordTime: late
            // was stored first, yet early comes first; Bob's Asthma is left out, and an unknown
            // patient gives an empty list.
            var histories = _workOrder.GetPatientMedicalHistories("p-1");
            Assert.Equal(new[] { "Appendectomy", "Hypertension" }, histories.Select(h => h.Description));
            Assert.Equal(new[] { early.RecordTime, late.RecordTime }, histories.Select(h => h.RecordTime));
            Assert.Empty(_workOrder.GetPatientMedicalHistories("p-9"));
        }
    }
}
