/*
 * Calls the service's handlers directly, in process, with no WCF host in between. Each test logs
 * in as an agent from the data file and checks the reply's error code, fault text and XML shape.
 * The assembly attribute makes xUnit run every test one after another, so these calls never
 * overlap the hosted program's tests.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AskiaFieldApiLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodingService.Tests
{
    /// <summary>
    /// The handlers called as the host calls them, on the field API that Factory makes from the
    /// data file (agents 1-3, projects 10 and 11, surveys 100 and 101).
    /// </summary>
    public class PostCodingServiceTests
    {
        /// <summary>
        /// xUnit makes a new test-class instance, and so a new service, for each test.
        /// </summary>
        private readonly PostCodingService _service = new PostCodingService();

        /// <summary>
        /// By default this is agent 1 with its own password. The assert makes sure that a later
        /// failure in a test does not come from the login.
        /// </summary>
        private string Login(long agentID = 1, string password = "alice-pw")
        {
            var messageOut = _service.Login(new LoginMsgIn(agentID, password));
            Assert.Equal(eAskiaFieldAPIErrors.eNO_ERROR, messageOut.eAskiaFieldAPIError);
            return messageOut.Token;
        }

        private ExecuteCommandsMsgOut ExecuteCommands(string token, string commandsXML)
        {
            // Project 10 belongs to survey 100, so the interview IDs in the commands refer to
            // interviews of that survey.
            return _service.ExecuteCommands(new ExecuteCommandsMsgIn { Token = token, ProjectID = 10, SurveyID = 100, CommandsXML = commandsXML });
        }

        /// <summary>
        /// A single command that puts the text zenith into question 1 of interview 2.
        /// </summary>
        private const string OpenCommand = "<Commands><Command><InterviewID>2</InterviewID><QuestionID>1</QuestionID><DataType>3</DataType><Value>zenith</Value></Command></Commands>";

        /// <summary>
        /// Sends one command batch as agent 2 and returns the ID of the coding session it made.
        /// </summary>
        private long NewCodingSession(string token)
        {
            // The window opens just before the batch, so only the session it makes falls within
            // [start, now]. Single throws if another session of agent 2 on project 10 lands in the
            // same span.
            var start = DateTime.Now;
            Assert.True(ExecuteCommands(token, OpenCommand).Success);
            var sessions = _service.GetCodingSessions(new GetCodingSessionsMsgIn { Token = token, AgentID = 2, ProjectID = 10, StartDate = start, EndDate = DateTime.Now });
            return (long)XElement.Parse(sessions.XML).Elements("Session").Single().Attribute("ID");
        }

        [Fact]
        public void GetServiceVersionReportsTheServiceAssemblyVersion()
        {
            var messageOut = _service.GetServiceVersion(new GetServiceVersionMsgIn());
            // Major, Minor, Build and Revision must rebuild the service assembly's version
            // exactly.
            Assert.Equal(typeof(PostCodingService).Assembly.GetName().Version,
                new Version(messageOut.Major, messageOut.Minor, messageOut.Build, messageOut.Revision));
        }

        [Fact]
        public void GetCCAVersionSplitsTheFieldVersionIntoFourNumbers()
        {
            var messageOut = _service.GetCCAVersion(new GetCCAVersionMsgIn());
            Assert.Equal(eAskiaFieldAPIErrors.eNO_ERROR, messageOut.eAskiaFieldAPIError);
            // The stub's field version is its own assembly version, so the four numbers must
            // rebuild it.
            Assert.Equal(typeof(AskiaFieldApi).Assembly.GetName().Version,
                new Version(messageOut.Major, messageOut.Minor, messageOut.Build, messageOut.Revision));
        }

        [Fact]
        public void GetAgentListListsEveryAgentWithoutLogin()
        {
            // No token is sent. Each Agent element carries its ID in an agentID attribute, with
            // FirstName and LastName children.
            var agents = XElement.Parse(_service.GetAgentList(new GetAgentListMsgIn()).XML).Element("Agents").Elements("Agent").ToList();
            Assert.Equal(new[] { "1", "2", "3" }, agents.Select(a => a.Attribute("agentID").Value));
            Assert.Equal("Bruno", agents[1].Element("FirstName").Value);
            Assert.Equal("Lefort", agents[1].Element("LastName").Value);
        }

        [Fact]
        public void LoginChecksThePassword()
        {
            Assert.NotEmpty(Login());

            // Agent 1 with agent 2's password. Assert.Empty on a string also fails on null, so the
            // Token must come back as "", not null.
            var messageOut = _service.Login(new LoginMsgIn(1, "bruno-pw"));
            Assert.Equal(eAskiaFieldAPIErrors.eERR_INVALID_PASSWORD, messageOut.eAskiaFieldAPIError);
            Assert.Equal("Bad password or user ID", messageOut.AskiaFaultInfo);
            Assert.Empty(messageOut.Token);
        }

        [Fact]
        public void LoginByNameGivesAWorkingToken()
        {
            var messageOut = _service.LoginByName(new LoginByNameMsgIn("chloe", "chloe-pw"));
            Assert.Equal(eAskiaFieldAPIErrors.eNO_ERROR, messageOut.eAskiaFieldAPIError);
            var projects = _service.GetAgentCodingProjects(new GetAgentCodingProjectsMsgIn { Token = messageOut.Token });
            // Chloe is agent 3, and the first project listed for her is 11.
            Assert.Equal("11", XElement.Parse(projects.XML).Element("Projects").Element("Project").Attribute("projectID").Value);
        }

        [Fact]
        public void LogoutAndLogoutSimpleEndTheSession()
        {
            var token = Login();
            Assert.Equal(eAskiaFieldAPIErrors.eNO_ERROR, _service.Logout(new LogoutMsgIn { Token = token }).eAskiaFieldAPIError);
            // A second logout with the same token fails with code 4. The fault text ends with that
            // number.
            var again = _service.Logout(new LogoutMsgIn { Token = token });
            Assert.Equal(eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED, again.eAskiaFieldAPIError);
            Assert.Equal("Failed to logout from the CCA - error code: 4", again.AskiaFaultInfo);

            token = Login();
            _service.LogoutSimple(token);
            // LogoutSimple returns nothing, so KeepAlive serves as the probe that shows the
            // session has ended.
            Assert.Equal(eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED, _service.KeepAlive(new KeepAliveMsgIn { Token = token }).eAskiaFieldAPIError);
        }

        [Fact]
        public void KeepAliveAndRemainingTimeLastUntilLogout()
        {
            var token = Login();
            Assert.Equal(eAskiaFieldAPIErrors.eNO_ERROR, _service.KeepAlive(new KeepAliveMsgIn { Token = token }).eAskiaFieldAPIError);
            var remaining = _service.GetSessionRemainingTime(new GetSessionRemainingTimeMsgIn { Token = token });
            // The upper bound is the stub's 20-minute session. The lower bound of 1 leaves room
            // for the seconds being cut down to whole numbers.
            Assert.InRange(remaining.SecondsRemaining, 1, 20 * 60);

            _service.LogoutSimple(token);
            var keepAlive = _service.KeepAlive(new KeepAliveMsgIn { Token = token });
            Assert.Equal("Failed to keep the session alive - error code: 4", keepAlive.AskiaFaultInfo);
            remaining = _service.GetSessionRemainingTime(new GetSessionRemainingTimeMsgIn { Token = token });
            Assert.Equal(eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED, remaining.eAskiaFieldAPIError);
            // A failed call leaves SecondsRemaining at 0 and also sets a fault text.
            Assert.Equal(0, remaining.SecondsRemaining);
            Assert.NotEmpty(remaining.AskiaFaultInfo);
        }

        [Fact]
        public void GetAgentCodingProjectsPairsEachProjectWithItsRole()
        {
            var xml = XElement.Parse(_service.GetAgentCodingProjects(new GetAgentCodingProjectsMsgIn { Token = Login() }).XML);
            var project = xml.Element("Projects").Elements("Project").First();
            Assert.Equal("Brands", project.Element("Name").Value);
            Assert.Equal("100", project.Element("SurveyID").Value);
            Assert.Equal("BrandOpen", project.Element("CodedQuestion").Value);
            // Context holds the project's context XML. Here it is a Codeframe for question 2.
            Assert.Equal("2", project.Element("Context").Element("Codeframe").Attribute("QuestionID").Value);
            // Roles pair each project ID with the agent's role in it: agent 1 has role 1 in
            // project 10 and role 2 in project 11.
            Assert.Equal(new[] { "10:1", "11:2" }, xml.Element("Roles").Elements("Role").Select(r => r.Attribute("projectID").Value + ":" + r.Attribute("role").Value));
        }

        [Fact]
        public void GetSurveyQuestionsReturnsAllOrThoseOfTheShortcuts()
        {
            var token = Login();
            var all = _service.GetSurveyQuestions(new GetSurveyQuestionsMsgIn { Token = token, SurveyID = 100, Shortcuts = new string[0] });
            // An empty shortcut array returns all four questions of survey 100.
            Assert.Equal(4, XElement.Parse(all.XML).Elements("Question").Count());
            var some = _service.GetSurveyQuestions(new GetSurveyQuestionsMsgIn { Token = token, SurveyID = 100, Shortcuts = new[] { "Age", "BrandOpen" } });
            // Asking for two shortcuts returns exactly the questions with IDs 1 and 3.
            Assert.Equal(new[] { "1", "3" }, XElement.Parse(some.XML).Elements("Question").Select(q => q.Attribute("ID").Value));
        }

        [Fact]
        public void InterviewsAreReadByProjectByIDAndByIDs()
        {
            var token = Login();
            var byProject = _service.GetInterviews(new GetInterviewsMsgIn { Token = token, ProjectID = 10, InterviewCount = 2 });
            // InterviewCount 2 gives the first two interviews of project 10's survey, as direct
            // children of the root.
            Assert.Equal(new[] { "1", "2" }, XElement.Parse(byProject.XML).Elements("Interview").Select(i => i.Attribute("ID").Value));

            var byID = _service.GetInterviewByID(new GetInterviewByIDMsgIn { Token = token, SurveyID = 101, InterviewID = 1 });
            Assert.Equal("fine", XElement.Parse(byID.XML).Element("Answer").Element("Value").Value);

            var byIDs = _service.GetInterviewsByIDs(new GetInterviewsByIDsMsgIn { Token = token, SurveyID = 100, InterviewIDs = new long[] { 3, 1 } });
            // This reply nests its interviews in an Interviews element and keeps the order of the
            // IDs asked for, 3 before 1.
            Assert.Equal(new[] { "3", "1" }, XElement.Parse(byIDs.XML).Element("Interviews").Elements("Interview").Select(i => i.Attribute("ID").Value));

            // The first interview that fails ends the call and drops those read before it.
            var stopped = _service.GetInterviewsByIDs(new GetInterviewsByIDsMsgIn { Token = token, SurveyID = 100, InterviewIDs = new long[] { 1, 99, 2 } });
            Assert.Equal(eAskiaFieldAPIErrors.eERR_NO_DATA, stopped.eAskiaFieldAPIError);
            // A failed read leaves an empty Interview element, not the Interviews wrapper of a
            // successful read.
            Assert.Equal("<Interview/>", stopped.XML);
        }

        [Fact]
        public void MissingInterviewsGiveEmptyXMLWithNoData()
        {
            var token = Login();
            var byID = _service.GetInterviewByID(new GetInterviewByIDMsgIn { Token = token, SurveyID = 100, InterviewID = 99 });
            Assert.Equal(eAskiaFieldAPIErrors.eERR_NO_DATA, byID.eAskiaFieldAPIError);
            // The empty element's name follows the call: Interview here and Interviews for the
            // project read below.
            Assert.Equal("<Interview/>", byID.XML);
            // Project 99 does not exist, so the reply has no interviews at all.
            var byProject = _service.GetInterviews(new GetInterviewsMsgIn { Token = token, ProjectID = 99, InterviewCount = 5 });
            Assert.Equal(eAskiaFieldAPIErrors.eERR_NO_DATA, byProject.eAskiaFieldAPIError);
            Assert.Equal("<Interviews/>", byProject.XML);
        }

        [Fact]
        public void UpdatedQuestionsShowInTheNextRead()
        {
            var token = Login();
            var single = _service.UpdateQuestion(new UpdateQuestionMsgIn { Token = token, SurveyID = 101, QuestionXML = "<Question ID=\"1\" Shortcut=\"Comment\"><Caption>Anything else?</Caption></Question>" });
            Assert.True(single.Success);
            // UpdateQuestion returns the question as saved, which is why its new caption can be
            // found in the reply.
            Assert.Contains("Anything else?", single.QuestionXML);
            var read = _service.GetSurveyQuestions(new GetSurveyQuestionsMsgIn { Token = token, SurveyID = 101, Shortcuts = new[] { "Comment" } });
            Assert.Equal("Anything else?", XElement.Parse(read.XML).Element("Question").Element("Caption").Value);

            var multiple = _service.UpdateMultipleQuestions(new UpdateMultipleQuestionsMsgIn
            {
                Token = token, SurveyID = 100,
                QuestionsXML = "<Questions><Question ID=\"4\" Shortcut=\"Region\"><Caption>Region?</Caption></Question><Question ID=\"99\" /></Questions>"
            });
            Assert.False(multiple.Success);
            // FailedOnIndex counts from zero. The second question (ID 99) fails, after the first
            // has already been saved.
            Assert.Equal(1, multiple.FailedOnIndex);
            Assert.Equal(eAskiaFieldAPIErrors.eERR_NO_DATA, multiple.eAskiaFieldAPIError);
            // Each saved question comes back inside a second <Question> element.
            Assert.Equal("Region?", XElement.Parse(multiple.QuestionsXML).Element("Question").Element("Question").Element("Caption").Value);
        }

        [Fact]
        public void ExecuteCommandsSetsClosedAndOpenAnswers()
        {
            var token = Login();
            var messageOut = ExecuteCommands(token, "<Commands>"
                + "<Command><InterviewID>3</InterviewID><QuestionID>2</QuestionID><DataType>0</DataType><ModalityID>1</ModalityID><ModalityID>2</ModalityID></Command>"
                + "<Command><InterviewID>3</InterviewID><QuestionID>1</QuestionID><DataType>3</DataType><Value>acme only</Value></Command>"
                + "</Commands>");
            Assert.True(messageOut.Success);

            var interview = XElement.Parse(_service.GetInterviewByID(new GetInterviewByIDMsgIn { Token = token, SurveyID = 100, InterviewID = 3 }).XML);
            var answers = interview.Elements("Answer").ToDictionary(a => a.Attribute("QuestionID").Value);
            // Closed answers keep their modality IDs in the order sent, while open answers hold
            // their text in Value.
            Assert.Equal(new[] { "1", "2" }, answers["2"].Elements("ModalityID").Select(m => m.Value));
            Assert.Equal("acme only", answers["1"].Element("Value").Value);
        }

        [Fact]
        public void ExecuteCommandsFailsOnAnUnknownInterviewOrAMissingElement()
        {
            var token = Login();
            var messageOut = ExecuteCommands(token, OpenCommand.Replace("<InterviewID>2<", "<InterviewID>99<"));
            Assert.False(messageOut.Success);
            Assert.Equal("Failed to execute the commands against the CCA - error code: 5", messageOut.AskiaFaultInfo);
            // A command without InterviewID does not become a fault reply: the handler lets an
            // ArgumentNullException escape.
            Assert.Throws<ArgumentNullException>(() => ExecuteCommands(token, "<Commands><Command><QuestionID>1</QuestionID><DataType>3</DataType></Command></Commands>"));
        }

        [Fact]
        public void GetCodingSessionsFindsTheSessionOfACommandBatch()
        {
            var token = Login(2, "bruno-pw");
            Assert.True(NewCodingSession(token) > 0);
            var none = _service.GetCodingSessions(new GetCodingSessionsMsgIn { Token = token, AgentID = 2, ProjectID = 10, StartDate = DateTime.Now.AddDays(1), EndDate = DateTime.Now.AddDays(2) });
            // A window one to two days ahead matches no session, so the root comes back empty.
            Assert.Empty(XElement.Parse(none.XML).Elements());
        }

        [Fact]
        public void CodingCommandsAreReadBackBySession()
        {
            var token = Login(2, "bruno-pw");
            var sessionID = NewCodingSession(token);
            var commands = XElement.Parse(_service.GetCodingCommands(new GetCodingCommandsMsgIn { Token = token, SessionID = sessionID }).XML);
            // Reading by session returns its Commands element, and the open answer's text is under
            // Value.
            Assert.Equal("zenith", commands.Element("Command").Element("Value").Value);

            var fromSessions = _service.GetCodingCommandsFromSessions(new GetCodingCommandsFromSessionsMsgIn { Token = token, SessionIDs = new[] { sessionID } });
            var session = XElement.Parse(fromSessions.XML).Element("Sessions").Element("Session");
            Assert.Equal(sessionID.ToString(), session.Attribute("ID").Value);
            // The InterviewID comes from OpenCommand, which targets interview 2.
            Assert.Equal("2", session.Element("Commands").Element("Command").Element("InterviewID").Value);

            var failed = _service.GetCodingCommandsFromSessions(new GetCodingCommandsFromSessionsMsgIn { Token = token, SessionIDs = new[] { sessionID, 9999 } });
            Assert.Equal(eAskiaFieldAPIErrors.eERR_NO_DATA, failed.eAskiaFieldAPIError);
            // One unknown session ID fails the whole call: the sessions already read are dropped
            // and XML comes back as "".
            Assert.Empty(failed.XML);
        }

        [Fact]
        public void GetCodingAgentsListsTheProjectsAgents()
        {
            var token = Login();
            // Project 11's members are agents 1 and 3.
            Assert.Equal(new long[] { 1, 3 }, _service.GetCodingAgents(new GetCodingAgentsMsgIn { Token = token, ProjectID = 11 }).AgentIDs);
            var unknown = _service.GetCodingAgents(new GetCodingAgentsMsgIn { Token = token, ProjectID = 99 });
            Assert.Equal(eAskiaFieldAPIErrors.eERR_NO_DATA, unknown.eAskiaFieldAPIError);
            // On failure AgentIDs is left null rather than empty.
            Assert.Null(unknown.AgentIDs);
        }

        [Fact]
        public void CallsWithALoggedOutTokenReportLoginExpired()
        {
            var token = Login();
            _service.LogoutSimple(token);
            // These calls report a logged-out token as "Login expired", unlike Logout and
            // KeepAlive, whose fault texts name the error code instead.
            Assert.Equal("Login expired", _service.GetInterviewByID(new GetInterviewByIDMsgIn { Token = token, SurveyID = 100, InterviewID = 1 }).AskiaFaultInfo);
            Assert.Equal("Login expired", _service.GetInterviews(new GetInterviewsMsgIn { Token = token, ProjectID = 10, InterviewCount = 1 }).AskiaFaultInfo);
            var update = _service.UpdateQuestion(new UpdateQuestionMsgIn { Token = token, SurveyID = 100, QuestionXML = "<Question ID=\"3\" />" });
            Assert.False(update.Success);
            Assert.Equal("Login expired", update.AskiaFaultInfo);
            var multiple = _service.UpdateMultipleQuestions(new UpdateMultipleQuestionsMsgIn { Token = token, SurveyID = 100, QuestionsXML = "<Questions><Question ID=\"3\" /></Questions>" });
            // The first question already fails, so FailedOnIndex is 0.
            Assert.Equal(0, multiple.FailedOnIndex);
            Assert.Equal("Login expired", ExecuteCommands(token, OpenCommand).AskiaFaultInfo);
            Assert.Equal(eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED, _service.GetAgentCodingProjects(new GetAgentCodingProjectsMsgIn { Token = token }).eAskiaFieldAPIError);
        }
    }
}
