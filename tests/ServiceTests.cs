/*
 * Integration tests that drive LiveEduService through reflection, calling its non-public OnStart,
 * OnStop and timer handlers directly. They check the effects in the two SQL databases named by the
 * internalsqlCS and externalsqlCS settings, in mail files and in event-log files under .run. xUnit
 * builds a new instance for each test, so the constructor's wiping of the three tables and the
 * mail folder gives every test the same starting state. Sql issues every statement through
 * SqlDataAdapter with positional @p parameters. Call and Set reach private members by name.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Web.Services.Protocols;
using CSVImport.ManageAddressBookService;
using Xunit;

namespace LiveEduService.Tests
{
    // Runs the service against the stand-ins that stubs/run starts, with the service's own App.config
    public class ServiceTests
    {
        /// <summary>
        /// The path climbs four folders from the test binaries to the shared .run folder. Each mail
        /// is one file under new, and EventsDuring treats each event-log entry as one file under
        /// Application.
        /// </summary>
        static readonly string MailFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.run/mail/new");
        static readonly string EventFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.run/eventlog/Application");

        public ServiceTests()
        {
            Sql("internalsqlCS", "DELETE FROM Students");
            Sql("externalsqlCS", "DELETE FROM ExternalStudents");
            Sql("externalsqlCS", "DELETE FROM SyncLog");
            foreach (string file in Directory.GetFiles(MailFolder)) File.Delete(file);
        }

        [Fact]
        public void StartedServiceCopiesNewStudentsOnce()
        {
            AddExternalStudent(1, "Olga", "Ivanova", "");
            AddExternalStudent(2, "Petr", "Sidorov", "");
            Func<string[]> copied = () => Sql("internalsqlCS", "SELECT UnicID FROM Students ORDER BY UnicID").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
            LiveEduService service = new LiveEduService();
            Call(service, "OnStart", new object[] { new string[0] });
            // Polls every 100 ms for at most 300 tries, about 30 seconds, because the copy may
            // finish after OnStart returns.
            for (int i = 0; i < 300 && copied().Length < 2; i++) Thread.Sleep(100);
            Assert.Equal(new[] { "1", "2" }, copied());
            // A further tick over the same external rows must add no duplicates, and OnStop must
            // leave the private _timer disabled.
            Call(service, "_timer_Elapsed", null, null);
            Call(service, "OnStop");
            Assert.Equal(new[] { "1", "2" }, copied());
            Assert.False(((System.Timers.Timer)typeof(LiveEduService).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Enabled);
        }

        [Fact]
        public void AliasesAreTransliteratedAndClashesOfNewStudentsMoveOn()
        {
            LiveEduService service = new LiveEduService();
            // On empty tables a tick must log no entry of type 1, which EventLogEntryType numbers
            // as Error.
            Assert.DoesNotContain(EventsDuring(() => Call(service, "_timer_Elapsed", null, null)), entry => entry.Contains("EntryType: 1"));
            // Student 10 already holds ivan.petrov, so both new Ivan Petrov rows need other
            // aliases. Sorted by UnicID, 11 must get petrov.iva and 12 petrov.ivan.
            Sql("internalsqlCS", "INSERT INTO Students (StudentGUID, FirstName, LastName, Email, Password, UnicID, IsCreated) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                Guid.NewGuid().ToString(), "Ivan", "Petrov", "ivan.petrov@school.example", "Created1", "10", true);
            AddExternalStudent(11, "Иван", "Петров", "");
            AddExternalStudent(12, "Иван", "Петров", "Given123");
            Call(service, "_timer_Elapsed", null, null);
            DataTable students = Sql("internalsqlCS", "SELECT UnicID, Email, Password FROM Students ORDER BY UnicID");
            Assert.Equal(new[] { "ivan.petrov@school.example", "petrov.iva@school.example", "petrov.ivan@school.example" }, students.Rows.Cast<DataRow>().Select(r => r["Email"]));
            // Student 11 had an empty password and must get a generated one of 8 characters,
            // student 12 keeps its given password, and student 10 is untouched.
            Assert.Equal(new object[] { "Created1", 8, "Given123" }, new object[] { students.Rows[0]["Password"], ((string)students.Rows[1]["Password"]).Length, students.Rows[2]["Password"] });
        }

        [Fact]
        public void MailboxesAreCreatedThroughTheDomainServiceWithRefusalsLogged()
        {
            LiveEduService service = new LiveEduService();
            Assert.Contains(EventsDuring(() => Call(service, "_livetimer_Elapsed", null, null)), entry => entry.Contains("Successfully created 0 mailboxes"));
            AddStudent(21, "anna.smith@school.example", "anna@old.example");
            AddStudent(22, "boris.popov@other.example", "boris@old.example");
            // A wrong private passwordAdm makes sign-in fail, so no student may be marked created.
            // The field is then restored from livePassword.
            Set(service, "passwordAdm", "wrong");
            Call(service, "_livetimer_Elapsed", null, null);
            Assert.Equal(0, Sql("internalsqlCS", "SELECT UnicID FROM Students WHERE IsCreated = 1").Rows.Count);
            Set(service, "passwordAdm", ConfigurationManager.AppSettings["livePassword"]);
            // two ticks at once, as when a run outlasts the timer's interval
            Thread other = new Thread(() => Call(service, "_livetimer_Elapsed", null, null));
            other.Start();
            Call(service, "_livetimer_Elapsed", null, null);
            other.Join();
            // Two concurrent ticks must still create and log student 21 exactly once. A second log
            // row for 21 would sort ahead of 22 and fail the check.
            AssertCreatedAndLogged("21", "22", "is not in the domain school.example");
            // Notice goes to the created student's old address only.
            Assert.Contains(Directory.GetFiles(MailFolder), f => File.ReadAllText(f).Contains("To: anna@old.example"));
            Assert.DoesNotContain(Directory.GetFiles(MailFolder), f => File.ReadAllText(f).Contains("To: boris@old.example"));
        }

        [Fact]
        public void MailboxesAreCreatedThroughRemotePowerShell()
        {
            AddStudent(31, "vera.orlova@school.example", null);
            AddStudent(32, "gleb.orlov@other.example", null);
            LiveEduService service = new LiveEduService();
            // The private usePowerShell field switches mailbox creation to the remote PowerShell
            // path.
            Set(service, "usePowerShell", true);
            Call(service, "_livetimer_Elapsed", null, null);
            AssertCreatedAndLogged("31", "32", "is not in the domain school.example");
        }

        [Fact]
        public void ErrorReportIsMailedAsHtmlTable()
        {
            // Only the IsError row, with its StudentID and message, may appear in the mailed
            // table.
            Sql("externalsqlCS", "INSERT INTO SyncLog (StudentID, IsError, Message) VALUES (@p0, @p1, @p2)", 41, true, "Mailbox refused");
            Sql("externalsqlCS", "INSERT INTO SyncLog (StudentID, IsError, Message) VALUES (@p0, @p1, @p2)", 42, false, "Mailbox created");
            Call(new LiveEduService(), "_mail_Elapsed", null, null);
            string mail = File.ReadAllText(Directory.GetFiles(MailFolder).Single());
            Assert.Contains("To: " + ConfigurationManager.AppSettings["mailto"], mail);
            Assert.Contains("<table><tr><td>41</td><td>Mailbox refused</td></tr></table>", mail);
        }

        [Fact]
        public void InstallerRegistersTheServiceByItsName()
        {
            // as InstallUtil does: the class marked RunInstaller(true) in the service's assembly
            Type installerType = typeof(LiveEduService).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            // Single throws unless the installer holds exactly one ServiceInstaller.
            ServiceInstaller installer = ((Installer)Activator.CreateInstance(installerType)).Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new LiveEduService().ServiceName, installer.ServiceName);
        }

        [Fact]
        public void AddressBookContactsAreCreatedChangedAndDeletedOnce()
        {
            // Resolving relative to manageDomainUrl replaces that URL's last path segment with
            // manageaddressbook.asmx.
            ManageAddressBook book = new ManageAddressBook { Url = new Uri(new Uri(ConfigurationManager.AppSettings["manageDomainUrl"]), "manageaddressbook.asmx").ToString() };
            // The login template's placeholders are filled with the admin name and password and
            // posted to the login URL. The response body is the ticket.
            string ticket = new WebClient().UploadString(book.GetLoginUrl("admin@school.example"), book.GetLoginDataTemplate()
                .Replace("%NAME%", ConfigurationManager.AppSettings["liveAdmin"]).Replace("%PASSWORD%", ConfigurationManager.AppSettings["livePassword"]));
            Assert.True(book.VerifyAuthData(ticket));
            Assert.False(book.VerifyAuthData("forged"));
            // Contact operations need the ticket in this SOAP header.
            book.DomainAuthHeaderValue = new DomainAuthHeader { DomainAuthType = DomainAuthType.PassportTicket, DomainAuthData = ticket };
            book.CreateContact("school.example", "parent@home.example", new[] { new Property { Name = "FirstName", Value = "Maria" } });
            book.SetContactProperties("school.example", "parent@home.example", new[] { new Property { Name = "LastName", Value = "Ivanova" } });
            Assert.Contains("1 contacts", book.TestConnection("admin"));
            book.DeleteContact("school.example", "parent@home.example");
            // A second delete must fail with a SOAP fault saying the contact does not exist.
            Assert.Contains("does not exist", Assert.Throws<SoapException>(() => book.DeleteContact("school.example", "parent@home.example")).Message);
        }

        static void AssertCreatedAndLogged(string created, string refused, string refusal)
        {
            Assert.Equal(new[] { created }, Sql("internalsqlCS", "SELECT UnicID FROM Students WHERE IsCreated = 1").Rows.Cast<DataRow>().Select(r => r[0]));
            DataTable log = Sql("externalsqlCS", "SELECT StudentID, IsError, Message FROM SyncLog ORDER BY StudentID");
            // Rows are ordered by StudentID, so callers pass the lower ID as created. It must come
            // first with IsError false and the refused one second with IsError true.
            Assert.Equal(new object[] { int.Parse(created), false, int.Parse(refused), true }, new[] { log.Rows[0][0], log.Rows[0][1], log.Rows[1][0], log.Rows[1][1] });
            Assert.Contains(refusal, (string)log.Rows[1]["Message"]);
        }

        static string[] EventsDuring(Action action)
        {
            string[] before = Directory.GetFiles(EventFolder);
            action();
            // Subtracting the files present beforehand leaves only the entries the action wrote.
            return Directory.GetFiles(EventFolder).Except(before).Select(File.ReadAllText).ToArray();
        }

        static void AddExternalStudent(int id, string firstName, string lastName, string password)
        {
            Sql("externalsqlCS", "INSERT INTO ExternalStudents (StudentID, FirstName, LastName, Password, OldEmail) VALUES (@p0, @p1, @p2, @p3, @p4)", id, firstName, lastName, password, "");
        }

        static void AddStudent(int id, string email, string oldEmail)
        {
            Sql("internalsqlCS", "INSERT INTO Students (StudentGUID, FirstName, LastName, Email, Password, UnicID, OldEmail) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                Guid.NewGuid().ToString(), "First", "Last", email, "Passw0rd", id.ToString(), oldEmail);
        }

        static DataTable Sql(string database, string sql, params object[] values)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(sql, ConfigurationManager.AppSettings[database]);
            // Null becomes DBNull so a NULL is stored, as AddStudent needs for OldEmail.
            for (int i = 0; i < values.Length; i++) adapter.SelectCommand.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            DataTable table = new DataTable();
            // Fill also runs statements that return no rows, giving an empty table, which is how
            // the inserts and deletes are issued.
            adapter.Fill(table);
            return table;
        }

        static object Call(object target, string method, params object[] args)
        {
            // Unwrapping TargetInvocationException lets asserts and test failures show the
            // service's own exception.
            try { return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        static void Set(object target, string field, object value)
        {
            // A misspelt field name makes GetField return null, so SetValue then throws
            // NullReferenceException.
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }
    }
}
