// Stands in for the vCloud server's teaching service: unique codes, student logins on terminals and the captures students record.
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Teaching;

namespace vCloudServer
{
    public partial class StandInServer
    {
        // The terminal connection that asked for each unique code.
        private readonly Dictionary<string, LeafConnection> _uniqueCodes = new Dictionary<string, LeafConnection>();

        // The terminal connection each student is logged in on, by student id.
        private readonly Dictionary<string, LeafConnection> _studentLogins = new Dictionary<string, LeafConnection>();

        // Student id and object name of each capture.
        private readonly List<KeyValuePair<string, string>> _teachingCaptures = new List<KeyValuePair<string, string>>();

        partial void RegisterTeaching()
        {
            On<GetTeachingUniqueCodeRequest>((connection, req) =>
            {
                if (FindTerminalById(req.TerminalId) == null)
                {
                    return Error($"Terminal {req.TerminalId} does not exist.");
                }

                var code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                _uniqueCodes[code] = connection;
                return new GetTeachingUniqueCodeResult { UniqueCode = code };
            });

            On<TerminalTeachingLoginRequest>((connection, req) =>
            {
                var status = StudentLogin(connection, req.Name, req.Password, out var student);
                return new TerminalTeachingLoginResult { Status = status, AccountId = student?.Id };
            });

            On<TerminalTeachingLogoffRequest>((connection, req) =>
            {
                if (!IsStudentOn(connection, req.AccountId))
                {
                    return Error($"Student {req.AccountId} is not logged in on this terminal.");
                }

                _studentLogins.Remove(req.AccountId);
                return new TerminalTeachingLogoffResult { Status = LogoffStatus.Success };
            });

            On<GetTerminalTeachingStorageInfoRequest2>((connection, req) => ExamStorageInfo("teaching"));

            On<AddTeachingRecordDatasRequest>((connection, req) =>
            {
                if (!IsStudentOn(connection, req.StudentId))
                {
                    return Error($"Student {req.StudentId} is not logged in on this terminal.");
                }

                if (GetObject(req.ImageFileToken) == null)
                {
                    return Error($"File {req.ImageFileToken} was not stored.");
                }

                _teachingCaptures.Add(new KeyValuePair<string, string>(req.StudentId, req.ImageFileToken));
                return new AddTeachingRecordDataSuccess();
            });

            Command("scan <code> <student> <password>   scan a terminal's teaching code as a student", args =>
                Console.WriteLine("scan: " + ScanUniqueCode(args[0], args[1], args.Length > 2 ? args[2] : null)));
        }

        /// <summary>
        /// A student scans the unique code a terminal shows: the terminal holding the code is told
        /// the login's result, and a successful scan logs the student in there and uses up the code.
        /// </summary>
        public LoginStatus ScanUniqueCode(string code, string studentName, string password)
        {
            lock (Sync)
            {
                if (code == null || !_uniqueCodes.TryGetValue(code, out var terminal))
                {
                    throw new InvalidOperationException($"No terminal holds the code {code}.");
                }

                var status = StudentLogin(terminal, studentName, password, out var student);
                if (status == LoginStatus.Success)
                {
                    _uniqueCodes.Remove(code);
                }

                terminal.Notify(new TeachingScanSuccessNotification { UniqueCode = code, Status = status, AccountId = student?.Id, AccountName = student?.Name });
                return status;
            }
        }

        /// <summary>
        /// The stored files of a student's captures.
        /// </summary>
        public List<byte[]> CapturesOf(string studentName)
        {
            lock (Sync)
            {
                var student = Data.Students.FirstOrDefault(s => s.Name == studentName);
                return _teachingCaptures.Where(c => c.Key == student?.Id).Select(c => GetObject(c.Value)).ToList();
            }
        }

        /// <summary>
        /// Checks name and password; a success moves the student to this terminal and tells an
        /// earlier terminal of the student that it was replaced.
        /// </summary>
        private LoginStatus StudentLogin(LeafConnection terminal, string name, string password, out StudentAccount student)
        {
            student = Data.Students.FirstOrDefault(s => s.Name == name);
            if (student == null)
            {
                return LoginStatus.WrongAccount;
            }

            if (student.Password != password)
            {
                student = null;
                return LoginStatus.WrongPassword;
            }

            if (_studentLogins.TryGetValue(student.Id, out var earlier) && earlier != terminal && earlier.Connected)
            {
                earlier.Notify(new TeachingAccountReplacedNotification { AccountId = student.Id });
            }

            _studentLogins[student.Id] = terminal;
            return LoginStatus.Success;
        }

        private bool IsStudentOn(LeafConnection connection, string studentId)
        {
            return studentId != null && _studentLogins.TryGetValue(studentId, out var terminal) && terminal == connection;
        }
    }
}
