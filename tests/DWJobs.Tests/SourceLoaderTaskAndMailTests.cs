/*
 * Covers table actions with a SourceLoaderDataSource, which load no data but run their SQL actions
 * over a date range, and the mail the loader sends. Each task's post-load SQL writes a row into
 * stg.TaskLog with FIRST_EFF_DATE and LAST_EFF_DATE replaced by the range, so the tests read the
 * chosen range back from that table. The mail tests run a tiny SMTP listener on loopback port 25,
 * then call either Mailer directly or the built program through RunProgram, and check what
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DWJobs.Common;
using DWJobs.Common.AppEnvironment;
using Xunit;

namespace DWJobs.Tests
{
    [Collection("Loader")]
    public class SourceLoaderTaskAndMailTests
    {
        private readonly Fixture fixture;

        public SourceLoaderTaskAndMailTests(Fixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance for each test, so every test starts with an empty
            // TaskLog.
            fixture.Query("CREATE TABLE IF NOT EXISTS [stg].[TaskLog] (Step TEXT, FirstDate TEXT, LastDate TEXT); DELETE FROM [stg].[TaskLog]");
        }

        private static string Task(string step, string elements)
        {
            // The caller's elements come before the post-load action. The SQL names the table in
            // brackets, so a Replace of "'TaskLog'" changes only the TableName value.
            return string.Format(@"<TableAction><Active value='true'/><SchemaName value='stg'/><TableName value='TaskLog'/>{1}
  <PostLoadAction><ExecuteSQL value=""INSERT INTO [stg].[TaskLog] VALUES ('{0}', 'FIRST_EFF_DATE', 'LAST_EFF_DATE')""/></PostLoadAction>
  <DataSource><SourceLoaderDataSource/></DataSource></TableAction>", step, elements);
        }

        private static string Day(int offset)
        {
            // Uses the same yyyy-MM-dd form the placeholders are filled with, so expected rows can
            // be built from offsets from today.
            return DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");
        }

        [Fact]
        public void TaskRunsPreAndPostSqlForTheFirstAndLastDayOfItsRange()
        {
            // The start uses yyyyMMdd and the end uses MM/dd/yyyy. Both are accepted, and
            // 03/04/2024 is read month first, as 4 March.
            var task = Task("post", @"<StartDate value='20240301'/><EndDate value='03/04/2024'/>
  <PreLoadAction><ExecuteSQL value=""INSERT INTO [stg].[TaskLog] VALUES ('pre', 'FIRST_EFF_DATE', 'LAST_EFF_DATE')""/></PreLoadAction>");

            Assert.Equal(new[] { true }, fixture.RunActions(task));

            Assert.Equal(new[] { "pre|2024-03-01|2024-03-04", "post|2024-03-01|2024-03-04" }, fixture.Query("SELECT * FROM [stg].[TaskLog] ORDER BY rowid"));
        }

        [Fact]
        public void RangeComesFromDayOffsetsAndFromTheNextDateToLoadAtMostToday()
        {
            // Loaded's latest date is 2024-01-02, so its next date is 2024-01-03. LoadedToday
            // already holds today, so its next date would be tomorrow.
            fixture.Query(string.Format("CREATE TABLE [stg].[Loaded] (D TEXT); CREATE TABLE [stg].[LoadedToday] (D TEXT); INSERT INTO [stg].[Loaded] VALUES ('2024-01-02'); INSERT INTO [stg].[LoadedToday] VALUES ('{0}')", Day(0)));

            fixture.RunActions(Task("offset", "<StartDate value='-2'/><EndDate value='-1'/>")
                               + Task("next", "<DateKeyColumn value='D'/><EndDate value='20240105'/>").Replace("'TaskLog'", "'Loaded'")
                               + Task("today", "<DateKeyColumn value='D'/><EndDate value='1'/>").Replace("'TaskLog'", "'LoadedToday'"));

            // Offsets count days from today (-2 and -1). 'next' starts the day after the table's
            // latest date. 'today' starts today, not tomorrow, because the start is capped at
            // today, and its end of 1 means tomorrow.
            Assert.Equal(new[] { "offset|" + Day(-2) + "|" + Day(-1), "next|2024-01-03|2024-01-05", "today|" + Day(0) + "|" + Day(1) },
                         fixture.Query("SELECT * FROM [stg].[TaskLog] ORDER BY rowid"));
        }

        [Fact]
        public void WithoutDatesTaskRunsOnceAndUnreadableStartDateIsRefused()
        {
            // Without StartDate or EndDate the task runs once, and the placeholders stay as
            // literal text.
            Assert.Equal(new[] { true }, fixture.RunActions(Task("once", "")));
            Assert.Equal(new[] { "once|FIRST_EFF_DATE|LAST_EFF_DATE" }, fixture.Query("SELECT * FROM [stg].[TaskLog]"));

            // An unreadable start date fails the run with ApplicationException.
            var e = Assert.Throws<ApplicationException>(() => fixture.RunActions(Task("bad", "<StartDate value='abc'/>")));
            Assert.Equal("Error processing TaskLog tabte. Could not convert start date value abc from xml file to a date or date offset", e.Message);
        }

        /// <summary>Sends while a local SMTP server on port 25 takes one message; returns the message.</summary>
        private string ReceiveMail(Action send)
        {
            // Port 25 is bound before send runs, so the sender finds a listener. Only one
            // connection is accepted.
            var listener = new TcpListener(IPAddress.Loopback, 25);
            listener.Start();
            try
            {
                var received = System.Threading.Tasks.Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                    using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                    {
                        var message = new StringBuilder();
                        writer.WriteLine("220 localhost");
                        // A minimal SMTP dialogue: every command except DATA gets 250. DATA gets
                        // 354, and its lines up to the lone '.' are collected. QUIT or a closed
                        // connection ends the loop.
                        for (var line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                        {
                            if (line != "DATA")
                            {
                                writer.WriteLine("250 OK");
                                continue;
                            }
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                                message.Append(line).Append("\r\n");
                            writer.WriteLine("250 OK");
                        }
                        writer.WriteLine("221 Bye");
                        // Removing '=' followed by CRLF joins quoted-printable soft line breaks,
                        // so long lines of the body can be matched with Contains.
                        return message.ToString().Replace("=\r\n", "");
                    }
                });
                send();
                // Waits at most 30 seconds for the message. Result rethrows, wrapped, any error
                // from the listener task.
                Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
                return received.Result;
            }
            finally
            {
                listener.Stop();
            }
        }

        private string RunAndReceiveMail(string tableActions, out ProgramRun run)
        {
            // A lambda cannot assign an out parameter, so the run is captured in a local and
            // copied out after the mail arrives.
            ProgramRun programRun = null;
            var mail = ReceiveMail(() => programRun = fixture.RunProgram(tableActions, null, "DEFAULT", "LoadSourceData", "mailToList=ops@example.test"));
            run = programRun;
            return mail;
        }

        [Fact]
        public void MailAttachesEachFileUnderItsName()
        {
            var file = Path.Combine(fixture.NewFolder("mail"), "result.txt");
            File.WriteAllText(file, "attached row");

            // The dictionary maps the file path to the name shown on the attachment.
            var mail = ReceiveMail(() => Mailer.SendMailMessage("a@example.test", "ops@example.test", "Result", "See attachment",
                                                                new Dictionary<string, string> { { file, "Report.txt" } }, AppConfiguration.Log));

            Assert.Contains("name=Report.txt", mail);
            // The attachment body is the base64 of the file's UTF-8 bytes.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attached row")), mail);
        }

        [Fact]
        public void RunMailsItsSummaryToTheLocalSmtpServer()
        {
            ProgramRun run;
            var mail = RunAndReceiveMail(Task("mailed", ""), out run);

            // The job name and the arguments given by RunAndReceiveMail, including mailToList,
            // appear in the subject and body.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Subject: Data Source Load - job DEFAULT, LoadSourceData\r\n", mail);
            Assert.Contains("mailToList             : ops@example.test", mail);
            Assert.Contains("Process completed successfully", mail);
            Assert.Contains("Log File name: \"file://", mail);
            Assert.Contains("Tota1 processing time", mail);
        }

        [Fact]
        public void FailedRunMailsErrorSubject()
        {
            ProgramRun run;
            var mail = RunAndReceiveMail(Task("bad", "<StartDate value='abc'/>"), out run);

            // A failed run exits with 255 but still sends mail, with ERROR at the front of the
            // subject.
            Assert.Equal(255, run.ExitCode);
            Assert.Contains("Could not convert start date value abc", run.Log);
            Assert.Contains("Subject: ERROR - Data Source Load - job DEFAULT, LoadSourceData\r\n", mail);
        }
    }
}
