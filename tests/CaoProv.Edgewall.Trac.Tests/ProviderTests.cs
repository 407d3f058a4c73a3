/*
 * Integration tests drive CaoManagedProvController the way a CAO host does, through Connect,
 * Execute, AddFile and AddVariable, against one Trac server that xUnit starts once per test class
 * through the TracServer fixture and shares among all its tests. Writes go through the provider
 * and the authenticated login endpoint. Checks read results back through the static TracAccess or
 * straight from files in the server's environment directory. TracAccess.Setting is shared static
 * state, so each direct TracAccess call uses whichever URL was set last.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using Commons;
using Microsoft.Win32;
using ORiN2.ManagedCaoProvBase;
using Xunit;

#pragma warning disable 612 // the SDK marks the file's Execute obsolete

namespace CaoProv.Edgewall.Trac.Tests
{
    public class ProviderTests : IClassFixture<TracServer>
    {
        readonly TracServer m_server;

        public ProviderTests(TracServer server)
        {
            m_server = server;
        }

        /// <summary>
        /// Builds a comma-separated Key=Value option string with a space after each comma, so the
        /// option parser has to trim. The login path makes calls run as the given user.
        /// m_server.Url is expected to end in a slash, because both endpoint paths are appended to
        /// it directly.
        /// </summary>
        CaoManagedProvController Connect(string user = "robot", string password = "secret")
        {
            var controller = new CaoManagedProvController();
            controller.Connect("Trac", string.Format("URL={0}login/xmlrpc, USERID={1}, PASSWORD={2}", m_server.Url, user, password));
            return controller;
        }

        /// <summary>
        /// Opens an empty ticket file, sets two fields as "name=value" strings and creates the
        /// ticket. It returns the new ticket number, which the file reports as its ID after CREATE.
        /// </summary>
        static int Create(CaoManagedProvController controller, string summary)
        {
            var file = controller.AddFile("Ticket", "");
            file.Execute("SET", "summary=" + summary);
            file.Execute("SET", "description=Cell 3");
            file.Execute("CREATE", null);
            return (int)file.ID;
        }

        // Points TracAccess at the server's anonymous endpoint.
        void Anonymous()
        {
            TracAccess.Setting.Url = m_server.Url + "xmlrpc";
        }

        /// <summary>
        /// Switches TracAccess to the anonymous endpoint first, so a read does not depend on which
        /// URL an earlier call left in the shared setting.
        /// </summary>
        Ticket Read(int id)
        {
            Anonymous();
            return TracAccess.TicketGet(id);
        }

        /// <summary>
        /// Keeps the change-log entries whose third element names the field and returns their fifth
        /// elements in log order. Unlike Read, it does not set the URL, so it uses whatever
        /// TracAccess.Setting holds when it is called.
        /// </summary>
        string[] Changes(int id, string field)
        {
            return ((object[])TracAccess.TicketChangeLog(id)).Cast<object[]>()
                .Where(x => (string)x[2] == field).Select(x => (string)x[4]).ToArray();
        }

        /// <summary>
        /// Commit must write the ProgID key with a CLSID subkey holding the controller's GUID in
        /// braces ("B" format). Rollback and Uninstall must each remove the ProgID key, so Commit
        /// runs again before Uninstall to give it something to remove.
        /// </summary>
        [Fact]
        public void InstallerRegistersAndUnregistersTheLocalServer()
        {
            var installer = new ProviderInstaller();
            installer.Commit(new Hashtable());
            using (var key = Registry.ClassesRoot.OpenSubKey(@"CaoProv.Edgewall.Trac\CLSID"))
            {
                Assert.Equal(typeof(CaoManagedProvController).GUID.ToString("B"), key.GetValue(""));
            }
            installer.Rollback(new Hashtable());
            Assert.Null(Registry.ClassesRoot.OpenSubKey("CaoProv.Edgewall.Trac"));
            installer.Commit(new Hashtable());
            installer.Uninstall(new Hashtable());
            Assert.Null(Registry.ClassesRoot.OpenSubKey("CaoProv.Edgewall.Trac"));
        }

        [Fact]
        public void ConnectedUserIsTheReporter()
        {
            // The reporter must be the USERID given at connect, which shows the call went through
            // the login endpoint as that user.
            var id = Create(Connect(), "Connected");
            Assert.Equal("robot", Read(id)["reporter"]);
        }

        [Fact]
        public void SetUserNameAndSetPasswordChangeTheCredentials()
        {
            // Connecting with wrong credentials does not throw. The two commands must replace both
            // the user name and the password before Create, or the ticket would not be reported by
            // robot.
            var controller = Connect("nobody", "wrong");
            controller.Execute("SetUserName", "robot");
            controller.Execute("SetPassword", "secret");
            var id = Create(controller, "Credentials changed");
            Assert.Equal("robot", Read(id)["reporter"]);
        }

        [Fact]
        public void OpenedTicketGivesItsFields()
        {
            var controller = Connect();
            var id = Create(controller, "Opened");
            // An ID option opens an existing ticket, and GET then returns its fields by name. A
            // newly created ticket has status "new".
            var file = controller.AddFile("Ticket", "ID=" + id);
            Assert.Equal("Opened", file.Execute("GET", "summary"));
            Assert.Equal("new", file.Execute("GET", "status"));
        }

        [Fact]
        public void CreateMakesATicketOfTheFieldsSet()
        {
            var file = Connect().AddFile("Ticket", "");
            file.Execute("SET", "summary=Gripper slips");
            // This value itself contains '=', so SET must split only at the first '='. The second
            // ticket shows that CREATE also works when no description was set.
            file.Execute("SET", "description=a=b");
            file.Execute("CREATE", null);
            var ticket = Read((int)file.ID);
            Assert.Equal("Gripper slips", ticket.Summary);
            Assert.Equal("a=b", ticket.Description);
            file = Connect().AddFile("Ticket", "");
            file.Execute("SET", "summary=No description");
            file.Execute("CREATE", null);
            Assert.Equal("No description", Read((int)file.ID).Summary);
        }

        [Fact]
        public void UpdateCommentsTwiceOnOneOpenTicket()
        {
            var controller = Connect();
            var id = Create(controller, "Commented");
            var file = controller.AddFile("Ticket", "ID=" + id);
            // Each UPDATE on the same open file adds its own comment. The priority SET between the
            // two updates must reach the server with the second one.
            file.Execute("UPDATE", "first look");
            file.Execute("SET", "priority=major");
            file.Execute("UPDATE", "second look");
            Assert.Equal(new[] { "first look", "second look" }, Changes(id, "comment"));
            Assert.Equal("major", Read(id)["priority"]);
            // A null comment is accepted; the test only requires that this call does not throw.
            file.Execute("UPDATE", null);
        }

        [Fact]
        public void NotifyChoosesWhatReachesTheNotifications()
        {
            var controller = Connect();
            var file = controller.AddFile("Ticket", "ID=" + Create(controller, "Notified"));
            // NOTIFY takes a bool that governs the UPDATEs that follow on this file. Only the
            // change made while it is true may appear in the server's notify.log under EnvDir.
            file.Execute("NOTIFY", false);
            file.Execute("UPDATE", "quiet change");
            file.Execute("NOTIFY", true);
            file.Execute("UPDATE", "loud change");
            var log = File.ReadAllText(Path.Combine(m_server.EnvDir, "notify.log"));
            Assert.Contains("loud change", log);
            Assert.DoesNotContain("quiet change", log);
        }

        [Fact]
        public void AttachStoresTheBytes()
        {
            var controller = Connect();
            var id = Create(controller, "Attached");
            var file = controller.AddFile("Ticket", "ID=" + id);
            // The bytes 0, 254 and 255 check that binary data survives unchanged. ATTACH takes a
            // three-element array of file name, a null second element and the bytes. The result is
            // read back from attachments/ticket/<id>/ in EnvDir.
            var data = new byte[] { 0, 1, 2, 254, 255 };
            file.Execute("ATTACH", new object[] { "dump.bin", null, data });
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_server.EnvDir, "attachments", "ticket", id.ToString(), "dump.bin")));
        }

        [Fact]
        public void VariableKeepsItsValue()
        {
            // Reading Value back must return the string just assigned.
            var variable = Connect().AddVariable("Note", "");
            variable.Value = "gripper";
            Assert.Equal("gripper", variable.Value);
        }

        [Fact]
        public void IntrospectionListsAndExplainsMethods()
        {
            // Method listing and help must work on the anonymous endpoint, without logging in.
            Anonymous();
            Assert.Contains("ticket.get", TracAccess.ListMethods());
            Assert.NotEmpty(TracAccess.MethodHelp("ticket.get"));
        }

        [Fact]
        public void TicketCallsCreateResolveAndDelete()
        {
            Anonymous();
            // A fixed creation time lets the test compare the stored time field exactly. The later
            // update passes a time one day on and expects it back as changetime.
            var when = new DateTime(2026, 1, 2, 3, 4, 5);
            var ticket = new Ticket { { "summary", "Old" }, { "description", "Cell 1" } };
            var id = TracAccess.TicketCreate(ticket, false, when);
            var created = Read(id);
            Assert.Equal(when, created["time"]);
            // Each action entry is an array whose first element is the action name.
            Assert.Contains(TracAccess.TicketGetActions(id), x => (string)((object[])x)[0] == "resolve");
            created.Comment = "done";
            TracAccess.TicketUpdate(created, "resolve");
            Assert.Equal("closed", Read(id)["status"]);
            Assert.Equal(when.AddDays(1), TracAccess.TicketUpdate(Read(id), false, when.AddDays(1))["changetime"]);
            // Delete must return 0, and after it reading the same ticket must fail.
            Assert.Equal(0, TracAccess.TicketDelete(id));
            Assert.ThrowsAny<Exception>(() => TracAccess.TicketGet(id));
        }

        [Fact]
        public void ConnectWithoutUrlIsRefused()
        {
            var controller = new CaoManagedProvController();
            // An option string with no URL key must be refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => controller.Connect("trac", "USERID=robot,PASSWORD=secret"));
        }

        [Fact]
        public void ControllerRefusesNullCredentialsAndUnknownCommands()
        {
            var controller = Connect();
            Assert.Throws<ArgumentException>(() => controller.Execute("SetUserName", null));
            Assert.Throws<ArgumentException>(() => controller.Execute("Reboot", "now"));
        }

        [Fact]
        public void FileRefusesMalformedCommands()
        {
            var file = Connect().AddFile("Ticket", "");
            var data = new byte[] { 1 };
            // Each pair is malformed in exactly one way. SET gets a value with no '='. ATTACH gets
            // a parameter that is not an array, has only two elements, has a non-string name or
            // holds text instead of bytes. DELETE is a command the file must not accept.
            var calls = new[]
            {
                Tuple.Create("SET", (object)"summary"),
                Tuple.Create("ATTACH", (object)"log.txt"),
                Tuple.Create("ATTACH", (object)new object[] { "log.txt", data }),
                Tuple.Create("ATTACH", (object)new object[] { 1, null, data }),
                Tuple.Create("ATTACH", (object)new object[] { "log.txt", null, "text" }),
                Tuple.Create("DELETE", (object)null),
            };
            foreach (var call in calls)
                Assert.Throws<ArgumentException>(() => file.Execute(call.Item1, call.Item2));
        }

        [Fact]
        public void MissingTicketAndWrongPasswordFail()
        {
            // Opening a ticket that does not exist must fail inside AddFile, and the message must
            // carry the server's text. Creating a ticket with a wrong password must end in a
            // WebException.
            var error = Assert.ThrowsAny<Exception>(() => Connect().AddFile("Ticket", "ID=9999"));
            Assert.Contains("Ticket 9999 does not exist.", error.Message);
            Assert.Throws<WebException>(() => Create(Connect("robot", "wrong"), "Refused"));
        }

        [Fact]
        public void SafeConversionsFallBackToTheDefault()
        {
            // Each input cannot be parsed or is out of range for its type: -7 for an unsigned int,
            // 70000 above short's 32767, 256 above byte's 255, null, empty text and words. Each
            // call must return the default it was given.
            Assert.Equal(7, Utility.SafeConvertStringToInt("seven", 7));
            Assert.Equal(7u, Utility.SafeConvertStringToUInt("-7", 7));
            Assert.Equal((short)7, Utility.SafeConvertStringToShort("70000", 7));
            Assert.Equal((byte)7, Utility.SafeConvertStringToByte("256", 7));
            Assert.Equal(7m, Utility.SafeConvertStringToDecimal(null, 7));
            Assert.Equal(7.5, Utility.SafeConvertStringToDouble("", 7.5));
            Assert.Equal(7.5f, Utility.SafeConvertStringToFloat("x", 7.5f));
            Assert.Equal(DateTime.MinValue, Utility.SafeConvertStringToDateTime("yesterday", DateTime.MinValue));
            Assert.Equal("none", Utility.SafeToString(null, "none"));
        }
    }
}
