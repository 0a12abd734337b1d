/*
 * Starts the real program once for the whole test class as an xUnit class fixture, and waits until
 * it prints its ready line. The tests then drive its endpoints from outside: SOAP over basic HTTP,
 * the web GET and POST operations, the policy file and the net.tcp duplex endpoint, all on fixed
 * local ports. A Listener collects the callbacks pushed by the service so that a test can wait for
 * them with a timeout. Disposing the fixture closes the program's input, which ends its wait and
 * shuts both hosts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Xml.Linq;
using Xunit;

namespace CodingService.Tests
{
    /// <summary>
    /// Runs the program itself under Mono from the test's output folder, where the build copies
    /// it with its App.config, until its input ends.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        /// <summary>
        /// The process starts in the field initializer, before the constructor runs. The relative
        /// file name resolves against the working directory, so the tests must run from the output
        /// folder.
        /// </summary>
        private readonly Process _process = Process.Start(new ProcessStartInfo("mono", "CodingService.exe")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        });

        public RunningProgram()
        {
            string line;
            // Reading stops at the ready line. After that line the program writes nothing more, so
            // the output pipe is never read again. If the program exits early, ReadLine returns
            // null and the tests then fail on their connections.
            while ((line = _process.StandardOutput.ReadLine()) != null && line != "Press Enter to stop.")
            {
            }
        }

        public void Dispose()
        {
            // Closing input makes the program's Console.ReadLine return null, so it closes its
            // hosts. Waiting for the exit frees the ports before any later run.
            _process.StandardInput.Close();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// Without a synchronization context, callbacks run on WCF's own threads. A test thread blocked
    /// in TryTake therefore cannot keep them from being delivered.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class Listener : IPostCodingClient
    {
        /// <summary>
        /// A thread-safe queue: Inform adds on a WCF thread, and the test thread waits for the item
        /// with a timeout.
        /// </summary>
        public readonly BlockingCollection<UpdatedQuestionInfo> Received = new BlockingCollection<UpdatedQuestionInfo>();

        public void Inform(UpdatedQuestionInfo updatedQuestionInfo)
        {
            Received.Add(updatedQuestionInfo);
        }
    }

    public class HostedServiceTests : IClassFixture<RunningProgram>
    {
        private const string Web = "http://localhost:8080/CodingService/web/";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh SOAP channel.
        /// </summary>
        private readonly IPostCodingService _soap = new ChannelFactory<IPostCodingService>(new BasicHttpBinding(), "http://localhost:8080/CodingService/soap").CreateChannel();

        private string Login(string name)
        {
            // The data file gives each agent the password of its name followed by "-pw".
            return _soap.LoginByName(new LoginByNameMsgIn(name, name + "-pw")).Token;
        }

        /// <summary>
        /// Posts the form as a browser does; WebClient drops the content type after each request.
        /// </summary>
        private static void WebLogoutSimple(string token)
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            client.UploadString(Web + "WebLogoutSimple", "token=" + token);
        }

        [Fact]
        public void WebGetAgentListAnswersTheAgentsXML()
        {
            var xml = XElement.Parse(new WebClient().DownloadString(Web + "WebGetAgentList"));
            // The parsed root holds an Agents element with one Agent for each of the three agents
            // in the data file.
            Assert.Equal(3, xml.Element("Agents").Elements("Agent").Count());
        }

        [Fact]
        public void WebLogoutSimpleAnswers200ThenBadRequest()
        {
            var token = Login("alice");
            WebLogoutSimple(token);
            var ex = Assert.Throws<WebException>(() => WebLogoutSimple(token));
            // WebClient turns the 400 reply into a WebException, and its Response carries the
            // status code.
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)ex.Response).StatusCode);
        }

        [Fact]
        public void EchoWithGetEchoesTheText()
        {
            Assert.Equal("You said 'hi'", new WebClient().DownloadString(Web + "EchoWithGet?text=hi"));
        }

        [Fact]
        public void PolicyFileIsServedAtItsPath()
        {
            var policy = XElement.Parse(new WebClient().DownloadString("http://localhost:8080/clientaccesspolicy.xml"));
            // The net.tcp endpoint at port 4502 falls inside the socket port range that the policy
            // file grants.
            Assert.Equal("4502-4534", policy.Descendants("socket-resource").Single().Attribute("port").Value);
        }

        private static IPostCodingServiceDuplex Connect(Listener listener)
        {
            // The InstanceContext routes the service's Inform calls to this listener. The channel
            // opens on its first call.
            return new DuplexChannelFactory<IPostCodingServiceDuplex>(new InstanceContext(listener),
                new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:4502/CodingService").CreateChannel();
        }

        [Fact]
        public void SubscribersAreToldOfOtherTokensChangesToWatchedQuestions()
        {
            var listener = new Listener();
            var duplex = Connect(listener);
            var watcher = Login("alice");
            duplex.SubscribeToQuestionChanges(new SubscribeToQuestionChangesMsgIn { Token = watcher, SurveyID = 100, QuestionIDs = new long[] { 2, 3 } });
            // The count is 1 only because the host shares one service instance across endpoints
            // and no other test subscribes.
            Assert.Equal(1, _soap.GetListenersCount());

            var editor = Login("bruno");
            // Both questions are saved back unchanged. Only one of them is among the watched IDs 2
            // and 3, so the notification is expected to list just 2.
            var questions = _soap.GetSurveyQuestions(new GetSurveyQuestionsMsgIn { Token = editor, SurveyID = 100, Shortcuts = new[] { "BrandOpen", "BrandCode" } }).XML;
            var update = new UpdateMultipleQuestionsMsgIn { Token = editor, SurveyID = 100, QuestionsXML = questions };
            Assert.True(_soap.UpdateMultipleQuestions(update).Success);
            UpdatedQuestionInfo info;
            // Inform is one-way and arrives on another thread, so the test waits up to ten seconds
            // for it.
            Assert.True(listener.Received.TryTake(out info, TimeSpan.FromSeconds(10)));
            Assert.Equal(100, info.SurveyID);
            Assert.Equal(new long[] { 2 }, info.QuestionIDs);

            // The watcher's own change is not sent back to it.
            _soap.UpdateMultipleQuestions(new UpdateMultipleQuestionsMsgIn { Token = watcher, SurveyID = 100, QuestionsXML = questions });
            Assert.False(listener.Received.TryTake(out info, TimeSpan.FromSeconds(1)));

            // Question 3 stays watched, but this update does not touch it, so no notification
            // should come.
            duplex.UnSubscribeToQuestionChanges(new UnSubscribeToQuestionChangesMsgIn { Token = watcher, SurveyID = 100, QuestionIDs = new long[] { 2 } });
            _soap.UpdateMultipleQuestions(update);
            Assert.False(listener.Received.TryTake(out info, TimeSpan.FromSeconds(1)));

            // Subscribing again with the same token on a new channel, then dropping the old one,
            // brings the notifications back. (Mono's net.tcp listener can miss a connection made
            // as it closes another, so the new channel is opened first.)
            listener = new Listener();
            var renewed = Connect(listener);
            renewed.SubscribeToQuestionChanges(new SubscribeToQuestionChangesMsgIn { Token = watcher, SurveyID = 100, QuestionIDs = new long[] { 2 } });
            // Mono's net.tcp close handshake never completes, so the channel is aborted.
            ((IClientChannel)duplex).Abort();
            _soap.UpdateMultipleQuestions(update);
            Assert.True(listener.Received.TryTake(out info, TimeSpan.FromSeconds(10)));
            Assert.Equal(new long[] { 2 }, info.QuestionIDs);
            ((IClientChannel)renewed).Abort();
        }
    }
}
