// Stand-in for the field system's COM API (see the README). There is no COM and no field server
// here, so this class is the field itself: it loads agents, coding projects and surveys from
// FieldData.xml in the program's folder when it is created, and keeps them, their changes, the login
// sessions and the coding sessions in memory. Codes are the numbers of CodingService's
// eAskiaFieldAPIErrors; ref arguments arrive wrapped in a VariantWrapper and get plain values back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace AskiaFieldApiLib
{
    [Guid("C8C590E4-3690-417C-81BD-26732BA9CB42")]
    public class AskiaFieldApi
    {
        private const int NoError = 0, InvalidPassword = 3, LoginExpired = 4, NoData = 5;
        private static readonly TimeSpan SessionLength = TimeSpan.FromMinutes(20);

        private readonly object _lock = new object();
        private readonly XElement _field;
        private readonly Dictionary<string, Login> _logins = new Dictionary<string, Login>();

        private class Login
        {
            public int AgentID;
            public DateTime Expires;
        }

        public AskiaFieldApi()
        {
            _field = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FieldData.xml"));
        }

        public string FieldIPAddress { get; set; }
        public int FieldPort { get; set; }
        public int TimeOutFactor { get; set; }
        public string FieldModule { get; set; }

        public string FieldVersion
        {
            get { return typeof(AskiaFieldApi).Assembly.GetName().Version.ToString(); }
        }

        public int GetFieldVersionEx(ref object version)
        {
            version = FieldVersion;
            return NoError;
        }

        public int LogIn(int userID, string password, ref object token)
        {
            lock (_lock)
            {
                return LogInAgent(ById(_field.Elements("Agent"), userID), password, ref token);
            }
        }

        public int LogInByName(string name, string password, ref object token)
        {
            lock (_lock)
            {
                return LogInAgent(_field.Elements("Agent").FirstOrDefault(a => (string)a.Attribute("Name") == name), password, ref token);
            }
        }

        private int LogInAgent(XElement agent, string password, ref object token)
        {
            token = null;
            if (agent == null || (string)agent.Attribute("Password") != password)
            {
                return InvalidPassword;
            }
            token = Guid.NewGuid().ToString("N");
            _logins[(string)token] = new Login { AgentID = (int)agent.Attribute("ID"), Expires = DateTime.Now + SessionLength };
            return NoError;
        }

        /// <summary>
        /// The token's login while it lasts; null once it is unknown, logged out or run out.
        /// </summary>
        private Login Find(string token)
        {
            Login login;
            if (token == null || !_logins.TryGetValue(token, out login))
            {
                return null;
            }
            if (login.Expires <= DateTime.Now)
            {
                _logins.Remove(token);
                return null;
            }
            return login;
        }

        public int LogOut(string token)
        {
            lock (_lock)
            {
                return Find(token) != null && _logins.Remove(token) ? NoError : LoginExpired;
            }
        }

        public int KeepAlive(string token)
        {
            lock (_lock)
            {
                var login = Find(token);
                if (login == null)
                {
                    return LoginExpired;
                }
                login.Expires = DateTime.Now + SessionLength;
                return NoError;
            }
        }

        public int GetRemainingSessionTime(string token, ref int seconds)
        {
            lock (_lock)
            {
                var login = Find(token);
                if (login == null)
                {
                    return LoginExpired;
                }
                seconds = (int)(login.Expires - DateTime.Now).TotalSeconds;
                return NoError;
            }
        }

        public int GetAgentList(ref object agents)
        {
            lock (_lock)
            {
                agents = _field.Elements("Agent").Select(a => (object)new Agent
                {
                    lID = (int)a.Attribute("ID"),
                    strFirstname = (string)a.Attribute("FirstName"),
                    strSurname = (string)a.Attribute("Surname")
                }).ToArray();
                return NoError;
            }
        }

        public int GetAgentCodingProjects(string token, ref object projects, ref object roles)
        {
            lock (_lock)
            {
                var login = Find(token);
                if (login == null)
                {
                    return LoginExpired;
                }
                var members = _field.Elements("Project").Elements("Member").Where(m => (int)m.Attribute("AgentID") == login.AgentID).ToList();
                projects = members.Select(m => m.Parent).Select(p => (object)new CodingProject
                {
                    lID = (int)p.Attribute("ID"),
                    strName = (string)p.Attribute("Name"),
                    strDescription = (string)p.Attribute("Description"),
                    lSurveyID = (int)p.Attribute("SurveyID"),
                    strCodedQuestion = (string)p.Attribute("CodedQuestion"),
                    strContext = p.Element("Context").Elements().Single().ToString()
                }).ToArray();
                roles = members.Select(m => (int)m.Attribute("Role")).ToArray();
                return NoError;
            }
        }

        public int GetCodingAgents(string token, int projectID, ref object agentIDs)
        {
            lock (_lock)
            {
                var project = ById(_field.Elements("Project"), projectID);
                int code = Check(token, project);
                if (code == NoError)
                {
                    agentIDs = project.Elements("Member").Select(m => (int)m.Attribute("AgentID")).ToArray();
                }
                return code;
            }
        }

        /// <summary>
        /// The survey's questions whose Shortcut is listed; all of them when the list is empty.
        /// </summary>
        public int GetSurveyQuestionsAsXML(string token, int surveyID, ref object shortcuts, ref object xml)
        {
            lock (_lock)
            {
                var survey = Survey(surveyID);
                var wanted = (string[])Unwrap(shortcuts);
                int code = Check(token, survey);
                if (code == NoError)
                {
                    var questions = survey.Elements("Question").Where(q => wanted.Length == 0 || wanted.Contains((string)q.Attribute("Shortcut")));
                    xml = new XElement("Questions", questions).ToString();
                }
                return code;
            }
        }

        /// <summary>
        /// Replaces the stored question that has the same ID attribute.
        /// </summary>
        public int UpdateSurveyQuestion(string token, int surveyID, string questionXML, ref object updated)
        {
            lock (_lock)
            {
                var question = XElement.Parse(questionXML, LoadOptions.PreserveWhitespace);
                var survey = Survey(surveyID);
                var stored = survey == null ? null : ById(survey.Elements("Question"), (int)question.Attribute("ID"));
                int code = Check(token, stored);
                if (code == NoError)
                {
                    stored.ReplaceWith(question);
                    updated = question.ToString(SaveOptions.DisableFormatting);
                }
                return code;
            }
        }

        public int GetSurveyInterviewAsXML(string token, int surveyID, int interviewID, ref object xml)
        {
            lock (_lock)
            {
                var interview = Interview(surveyID, interviewID);
                int code = Check(token, interview);
                if (code == NoError)
                {
                    xml = interview.ToString();
                }
                return code;
            }
        }

        public int GetCodingProjectInterviewsAsXML(string token, int projectID, int count, ref object xml)
        {
            lock (_lock)
            {
                var project = ById(_field.Elements("Project"), projectID);
                var survey = project == null ? null : Survey((int)project.Attribute("SurveyID"));
                var interviews = survey == null ? new XElement[0] : survey.Elements("Interview").Take(count).ToArray();
                int code = Check(token, interviews.FirstOrDefault());
                if (code == NoError)
                {
                    xml = new XElement("Interviews", interviews).ToString();
                }
                return code;
            }
        }

        /// <summary>
        /// Sets each command's answer in its interview (the responses of a closed question, the
        /// text of an open one) and records the batch as one coding session of the login's agent.
        /// Nothing is applied when an interview or the project is unknown.
        /// </summary>
        public int ExecuteBatchedCommands(string token, int projectID, ref object commands)
        {
            lock (_lock)
            {
                var batch = (CodingCommand[])Unwrap(commands);
                var project = ById(_field.Elements("Project"), projectID);
                var interviews = batch.Select(c => Interview(c.lSurveyID, c.lInterviewID)).ToArray();
                int code = Check(token, interviews.Contains(null) ? null : project);
                if (code != NoError)
                {
                    return code;
                }
                var commandsElement = new XElement("Commands");
                for (int i = 0; i < batch.Length; i++)
                {
                    var c = batch[i];
                    var answer = new XElement("Answer", new XAttribute("QuestionID", c.lQuestionID),
                        Items("Key", c.arrLoopIDs), Items("ModalityID", c.arrResponses),
                        c.strResponse == null ? null : new XElement("Value", c.strResponse));
                    var existing = interviews[i].Elements("Answer").FirstOrDefault(a => (int)a.Attribute("QuestionID") == c.lQuestionID && Keys(a) == Keys(answer));
                    if (existing != null)
                    {
                        existing.ReplaceWith(answer);
                    }
                    else
                    {
                        interviews[i].Add(answer);
                    }
                    commandsElement.Add(new XElement("Command", new XElement("InterviewID", c.lInterviewID), new XElement("QuestionID", c.lQuestionID),
                        new XElement("DataType", c.nDataType), answer.Elements()));
                }
                _field.Add(new XElement("CodingSession",
                    new XAttribute("ID", _field.Elements("CodingSession").Count() + 1),
                    new XAttribute("AgentID", _logins[token].AgentID),
                    new XAttribute("ProjectID", projectID),
                    new XAttribute("Time", DateTime.Now),
                    commandsElement));
                return NoError;
            }
        }

        public int GetCodingSessionsAsXML(string token, int agentID, int projectID, object start, object end, ref object xml)
        {
            lock (_lock)
            {
                int code = Check(token, _field);
                if (code == NoError)
                {
                    DateTime from = Convert.ToDateTime(start), to = Convert.ToDateTime(end);
                    var sessions = _field.Elements("CodingSession").Where(s => (int)s.Attribute("AgentID") == agentID && (int)s.Attribute("ProjectID") == projectID
                        && (DateTime)s.Attribute("Time") >= from && (DateTime)s.Attribute("Time") <= to);
                    xml = new XElement("Sessions", sessions.Select(s => new XElement("Session", s.Attributes()))).ToString();
                }
                return code;
            }
        }

        public int GetCodingCommandsAsXML(string token, int sessionID, ref object xml)
        {
            lock (_lock)
            {
                var session = ById(_field.Elements("CodingSession"), sessionID);
                int code = Check(token, session);
                if (code == NoError)
                {
                    xml = session.Element("Commands").ToString();
                }
                return code;
            }
        }

        /// <summary>
        /// LoginExpired for a token without a live login, else NoData when the item asked for is
        /// missing.
        /// </summary>
        private int Check(string token, XElement item)
        {
            return Find(token) == null ? LoginExpired : item == null ? NoData : NoError;
        }

        private XElement Survey(int surveyID)
        {
            return ById(_field.Elements("Survey"), surveyID);
        }

        private XElement Interview(int surveyID, int interviewID)
        {
            var survey = Survey(surveyID);
            return survey == null ? null : ById(survey.Elements("Interview"), interviewID);
        }

        /// <summary>
        /// An answer's loop IDs, in order, as one string to compare answers by.
        /// </summary>
        private static string Keys(XElement answer)
        {
            return string.Join(",", answer.Elements("Key").Select(k => k.Value));
        }

        private static XElement ById(IEnumerable<XElement> elements, int id)
        {
            return elements.FirstOrDefault(e => (int)e.Attribute("ID") == id);
        }

        private static IEnumerable<XElement> Items(string name, Array values)
        {
            return values == null ? Enumerable.Empty<XElement>() : values.Cast<object>().Select(v => new XElement(name, v));
        }

        private static object Unwrap(object value)
        {
            var wrapper = value as VariantWrapper;
            return wrapper != null ? wrapper.WrappedObject : value;
        }
    }

    [Guid("E4415997-1F21-45E3-ABA8-A0C524AA1F78")]
    public class CodingCommand
    {
        public short nType { get; set; }
        public int lSurveyID { get; set; }
        public int lInterviewID { get; set; }
        public int lQuestionID { get; set; }
        public short nDataType { get; set; }
        public Array arrLoopIDs { get; set; }
        public Array arrResponses { get; set; }
        public string strResponse { get; set; }
    }

    public class CodingProject
    {
        public int lID { get; set; }
        public string strName { get; set; }
        public string strDescription { get; set; }
        public int lSurveyID { get; set; }
        public string strCodedQuestion { get; set; }
        public string strContext { get; set; }
    }

    public class Agent
    {
        public int lID { get; set; }
        public string strFirstname { get; set; }
        public string strSurname { get; set; }
    }
}
