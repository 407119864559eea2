using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace DorriTor.Tests
{
    /// <summary>
    /// Starts the Selteren Server stand-in once for the tests of the "server" collection, on
    /// 127.0.0.1:443 as the program calls it, with this data file, and trusts it as the program
    /// does.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Both are spliced into the data file below, and Alice's address ends in Domain.
        /// </summary>
        public const string Domain = "example.test";
        public const string Alice = "alice@example.test";

        private readonly Process m_process;
        private readonly HttpClient m_client;

        public ServerFixture()
        {
            Folder = new TempFolder();
            Log = new DebugLog(Folder.Path);
            // Now is read once and kept, so a test can compare against the same instant the
            // "today" message is stamped with; l_now is its whole milliseconds since 1970, cut
            // toward zero by the cast.
            Now = DateTime.UtcNow;
            long l_now = (long)(Now - DateTime.UnixEpoch).TotalMilliseconds;
            // Markup inside message text is escaped, so the text read back is Hi <b>Bob</b>, and
            // the id a&amp;b+c reads as a&b+c. The two c2 messages share timestamp and text and
            // differ only in type.
            string l_data = $@"<data>
  <domain name=""{Domain}""><company>Example</company><policy>1</policy></domain>
  <policy domain=""{Domain}"" id=""1""><name>Default</name><data></data></policy>
  <group domain=""{Domain}"" id=""1""><name>sales</name><displayname>Sales</displayname></group>
  <user im=""{Alice}""><id>1</id><firstname>Alice</firstname><phone>1</phone><group>1</group></user>
  <history im=""{Alice}"">
    <conversation id=""c1"" medium=""m"" account=""{Alice}"" name=""bob@example.test"" type=""chat"">
      <week year=""2024"" week=""0"">
        <message timestamp=""1704103200000"" type=""incoming"">Hello</message>
        <message timestamp=""1704103260000"" type=""outgoing"">Hi &lt;b&gt;Bob&lt;/b&gt;</message>
        <message timestamp=""1704186000000"" type=""incoming"">Next day</message>
      </week>
      <message timestamp=""1717236000000"" type=""incoming"">June</message>
    </conversation>
    <conversation id=""c2"" medium=""m"" account=""{Alice}"" name=""bob@example.test"" type=""chat"">
      <message timestamp=""1704103200000"" type=""incoming"">Hi &lt;b&gt;Bob&lt;/b&gt;</message>
      <message timestamp=""1704103200000"" type=""outgoing"">Hi &lt;b&gt;Bob&lt;/b&gt;</message>
    </conversation>
    <conversation id=""today"" medium=""m"" account=""{Alice}"" name=""carol@example.test"" type=""chat"">
      <message timestamp=""{l_now}"" type=""incoming"">Now</message>
    </conversation>
    <conversation id=""a"" medium=""m"" account=""{Alice}"" name=""dan@example.test"" type=""chat"">
      <message timestamp=""1704103200000"" type=""incoming"">From a</message>
    </conversation>
    <conversation id=""a&amp;b+c"" medium=""m"" account=""{Alice}"" name=""eve@example.test"" type=""chat"">
      <message timestamp=""1704103200000"" type=""incoming"">From a&amp;b+c</message>
    </conversation>
  </history>
  <media im=""{Alice}"" m=""m1""><createdAt>1704103200</createdAt><name>one.png</name><content>AAEC</content></media>
  <media im=""{Alice}"" m=""m2""><createdAt>1704103200</createdAt><name>two.png</name><content>AwQF</content></media>
</data>";
            string l_dataFile = Folder.File("data.xml");
            File.WriteAllText(l_dataFile, l_data);

            // The server's path comes from the test assembly's metadata entry keyed
            // SelterenServer, and First throws when there is none. A relative path is made
            // absolute against the current directory before dotnet gets it.
            string l_server = typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a_attribute => a_attribute.Key == "SelterenServer").Value;
            ProcessStartInfo l_start = new ProcessStartInfo("dotnet");
            l_start.ArgumentList.Add(Path.GetFullPath(l_server));
            l_start.ArgumentList.Add(l_dataFile);
            l_start.UseShellExecute = false;
            l_start.RedirectStandardOutput = true;
            l_start.RedirectStandardError = true;
            m_process = Process.Start(l_start);
            // Both streams are redirected and read with empty handlers, so the child never blocks
            // on a full pipe and its output stays out of the test run.
            m_process.OutputDataReceived += (a_sender, a_args) => { };
            m_process.ErrorDataReceived += (a_sender, a_args) => { };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();

            HttpClientHandler l_handler = new HttpClientHandler();
            // This client accepts any certificate, but it is only for the fixture's own reads; the
            // program's trust is set up by InitiateSSLTrust after the wait.
            l_handler.ServerCertificateCustomValidationCallback = (a_request, a_certificate, a_chain, a_errors) => true;
            m_client = new HttpClient(l_handler) { Timeout = TimeSpan.FromSeconds(10) };
            // Any exception is retried after 200 ms while l_try is under 150 and the process is
            // alive, which is about 30 s at most. After that, or once the process has exited, the
            // exception leaves the constructor.
            for (int l_try = 0; ; l_try++)
            {
                try
                {
                    Get("/domains/");
                    break;
                }
                catch (Exception) when (l_try < 150 && !m_process.HasExited)
                {
                    Thread.Sleep(200);
                }
            }

            Certificate.InitiateSSLTrust();
        }

        public TempFolder Folder { get; }
        public DebugLog Log { get; }
        public DateTime Now { get; }

        /// <summary>
        /// The stand-in's reply to a GET of this path, as read by the test itself.
        /// </summary>
        public XElement Get(string a_path)
        {
            // Blocks on the request. GetStringAsync throws for a non-success status and Parse
            // throws for a body that isn't XML, and the startup loop treats both as not ready yet.
            return XElement.Parse(m_client.GetStringAsync("https://127.0.0.1" + a_path).Result);
        }

        /// <summary>
        /// The program's log so far, read while it may be written.
        /// </summary>
        public string LogText()
        {
            if (!File.Exists(Folder.LogFile))
            {
                return "";
            }
            // ReadWrite sharing lets the file be opened while the program still holds it open for
            // writing.
            using (StreamReader l_reader = new StreamReader(new FileStream(Folder.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return l_reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Starts a request of the program's and waits until its completion calls back. The
        /// program's WebClient posts its completion to the current context, so none is set.
        /// </summary>
        public static void Wait(Action<Action> a_start)
        {
            using (ManualResetEventSlim l_done = new ManualResetEventSlim())
            {
                SynchronizationContext l_context = SynchronizationContext.Current;
                // The context is restored as soon as a_start returns, before the reply comes; only
                // the start itself has to run with no context set.
                SynchronizationContext.SetSynchronizationContext(null);
                try
                {
                    a_start(() => l_done.Set());
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(l_context);
                }
                // A callback that never comes fails the test after 20 s instead of hanging it.
                Assert.True(l_done.Wait(TimeSpan.FromSeconds(20)), "no reply from the server stand-in");
            }
        }

        /// <summary>
        /// Waits for a fire-and-forget change of the program's to show on the server.
        /// </summary>
        public void Until(Func<bool> a_condition)
        {
            // Checks up to 100 times, 100 ms apart, for about 10 s. The assertion checks the
            // condition once more, so a change that lands during the last sleep still passes.
            for (int l_try = 0; l_try < 100 && !a_condition(); l_try++)
            {
                Thread.Sleep(100);
            }
            Assert.True(a_condition(), "the change did not reach the server stand-in");
        }

        public void Dispose()
        {
            try
            {
                // Kill(true) ends the process and its descendants. An InvalidOperationException
                // from it is ignored, so the client and the folder are still disposed.
                m_process.Kill(true);
                m_process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            m_client.Dispose();
            Folder.Dispose();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
