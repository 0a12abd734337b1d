/*
 * Exposes a WCF service that forwards login, survey, interview, coding and agent requests to one
 * shared COM field API object and turns its replies into message objects, mostly carrying XML
 * strings. Each operation that calls the COM object maps its raw return code onto
 * eAskiaFieldAPIErrors, sets a fault text on failure, and most operations log unexpected
 * exceptions through WriteToEventLog before rethrowing them. The COM object is created lazily by
 * the FieldAPI property inside an activation context chosen by process bitness. Duplex clients
 * subscribe to question IDs per survey, and after UpdateMultipleQuestions succeeds for some
 * questions, background threads inform the other tokens whose watch lists overlap. Subscription
 * state lives in one dictionary keyed by token and guarded by _syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using AskiaFieldApiLib;
using System.IO;
using System.ServiceModel.Web;
using System.Net;
using System.Web;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ContactCenter;
using CodingService.Properties;
using System.Threading;

namespace CodingService
{
    /// <summary>
    /// One service instance serves every call and calls may run at the same time, so the shared COM
    /// object and the subscription dictionary are reached from many threads at once; that is why
    /// both are guarded by locks.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(Namespace = "http://askia.com/webservices/", ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single)]
    public class PostCodingService : IPostCodingService, IPostCodingServiceDuplex
    {
        /// <summary>
        /// Creates the COM object on first use with double-checked locking, so concurrent first
        /// calls build it only once and later calls skip the lock. The activation context is live
        /// only while the factory runs and is disposed right after. If Initialise fails, the error
        /// is logged but creation is still attempted.
        /// </summary>
        protected AskiaFieldApi FieldAPI
        {
            get
            {
                // Fast path: once the volatile static field is set, no lock is taken.
                if (_FieldAPI == null)
                {
                    lock (_LockFieldAPI)
                    {
                        // Re-checked under the lock because another thread may have created the
                        // object while this one waited.
                        if (_FieldAPI == null)
                        {
                            using (var ac = new ContactCenter.ActivationContext())
                            {
                                string error = string.Empty;
                                // The manifest is picked by bitness, for example a 64-bit worker
                                // process loads the 64-bit manifest, so the matching COM
                                // registration is activated for the factory call below.
                                if (!ac.Initialise(Factory.Is64BitProcess ? "AskiaFieldApi64Root.manifest" : "AskiaFieldApi32Root.manifest", ref error))
                                {
                                    WriteToEventLog(error, EventLogEntryType.Error);
                                }
                                else
                                {
                                    WriteToEventLog(string.Format("Created activation context for '{0}'", (Factory.Is64BitProcess ? "AskiaFieldApi64Root.manifest" : "AskiaFieldApi32Root.manifest")), EventLogEntryType.Information);
                                }

                                // Stored in a static field, so every service instance and call
                                // shares this single COM object for the life of the process.
                                _FieldAPI = Factory.GetAskiaFieldApiLib();
                            }
                        }
                    }
                }
                return _FieldAPI;
            }
        }
        /// <summary>
        /// Writes an entry with event ID 1 only when the configured source already exists; a
        /// missing source means nothing is logged. Every exception is swallowed so logging can
        /// never break the operation that called it, including the catch blocks that log and then
        /// rethrow.
        /// </summary>
        private void WriteToEventLog(string msg, EventLogEntryType type)
        {
            try
            {
                // A new Settings object is built on each call, so the source name is read from
                // settings each time a message is logged.
                var settings = new Settings();
                if (EventLog.SourceExists(settings.EventLogSource))
                {
                    using (var log = new EventLog { Source = settings.EventLogSource })
                    {
                        log.WriteEntry(msg, type, 1);
                    }
                }
            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// With a single service instance this runs once, so the start message appears once per
        /// host start.
        /// </summary>
        public PostCodingService()
        {
            WriteToEventLog("Started Kodim service", EventLogEntryType.Information);
        }
        /// <summary>
        /// Static so the lock covers the static COM field across all instances.
        /// </summary>
        private static readonly object _LockFieldAPI = new object();
        /// <summary>
        /// Volatile so a thread on the fast path sees a fully published reference set by another
        /// thread under the lock.
        /// </summary>
        private static volatile AskiaFieldApi _FieldAPI = null;

        /// <summary>
        /// Logs in by numeric user ID and returns the session token that all other token-taking
        /// operations expect.
        /// </summary>
        public LoginMsgOut Login(LoginMsgIn messageIn)
        {
            try
            {
                var messageOut = new LoginMsgOut();
                // The out value is wrapped in a VariantWrapper so the COM call receives it as a
                // VARIANT by reference and can replace it.
                object userID = new VariantWrapper(new object());
                var loginResult = FieldAPI.LogIn((int)messageIn.UserID, messageIn.Password, ref userID);
                // Any code that is not a defined enum member is reported as eERR_BUSY; the raw
                // code still appears in the fault text. The same mapping is repeated in every
                // COM-calling operation below.
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), loginResult) ? (eAskiaFieldAPIErrors)loginResult : eAskiaFieldAPIErrors.eERR_BUSY;
                switch (messageOut.eAskiaFieldAPIError)
                {
                    case eAskiaFieldAPIErrors.eNO_ERROR:
                        // A success code with no identifier is turned into eERR_UNKNOWN so a
                        // caller never receives success with an empty token.
                        if (userID != null)
                        {
                            // A non-string out value makes this cast throw; the exception is
                            // logged and rethrown by the catch below.
                            messageOut.Token = (string)userID;
                        }
                        else
                        {
                            messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                            messageOut.AskiaFaultInfo = "Received a null user identifier from the CCA";
                        }
                        break;
                    case eAskiaFieldAPIErrors.eERR_INVALID_PASSWORD:
                        messageOut.AskiaFaultInfo = "Bad password or user ID";
                        break;
                    default:
                        messageOut.AskiaFaultInfo = string.Format("Failed to obtain the user identifier from the CCA - error code: {0}", loginResult);
                        break;
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                // The operation name is passed as a literal, so renaming the method does not
                // change the logged name.
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "Login", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Same flow and result mapping as Login, except the user is identified by name.
        /// </summary>
        public LoginMsgOut LoginByName(LoginByNameMsgIn messageIn)
        {
            try
            {
                var messageOut = new LoginMsgOut();
                object userID = new VariantWrapper(new object());
                var loginResult = FieldAPI.LogInByName(messageIn.UserName, messageIn.Password, ref userID);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), loginResult) ? (eAskiaFieldAPIErrors)loginResult : eAskiaFieldAPIErrors.eERR_BUSY;
                switch (messageOut.eAskiaFieldAPIError)
                {
                    case eAskiaFieldAPIErrors.eNO_ERROR:
                        if (userID != null)
                        {
                            messageOut.Token = (string)userID;
                        }
                        else
                        {
                            messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                            messageOut.AskiaFaultInfo = "Received a null user identifier from the CCA";
                        }
                        break;
                    case eAskiaFieldAPIErrors.eERR_INVALID_PASSWORD:
                        messageOut.AskiaFaultInfo = "Bad password or user ID";
                        break;
                    default:
                        messageOut.AskiaFaultInfo = string.Format("Failed to obtain the user identifier from the CCA - error code: {0}", loginResult);
                        break;
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                // Resolves to this method's own name at run time.
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", MethodBase.GetCurrentMethod().Name, ex), EventLogEntryType.Error);
                throw;
            }
        }
        /// <summary>
        /// Ends the session for the token; only a non-success code produces a fault text.
        /// </summary>
        public LogoutMsgOut Logout(LogoutMsgIn message)
        {
            try
            {
                var messageOut = new LogoutMsgOut();
                var errCode = FieldAPI.LogOut(message.Token);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError != eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to logout from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "Logout", ex), EventLogEntryType.Error);
                throw;
            }
        }
        // used for automated tasks as a doesn't use the normal msg wrappers
        public void LogoutSimple(string token)
        {
            // The result is discarded, so a caller learns of failure only through an exception.
            Logout(new LogoutMsgIn() { Token = token });
        }

        #region Web
        // used for javascript Web call, as doesn't use the normal msg wrappers
        public void WebLogoutSimple(Stream input)
        {
            try
            {
                // Disposing the reader also closes the request stream, which is read only once
                // here.
                var reader = new StreamReader(input);
                var inputStr = reader.ReadToEnd();
                reader.Dispose();
                // The body is parsed as form-encoded text and only the "token" field is used; for
                // example "token=abc" yields "abc", while a body without it passes a null token to
                // Logout.
                var tokenStr = HttpUtility.ParseQueryString(inputStr)["token"];
                var result = Logout(new LogoutMsgIn() { Token = tokenStr }).eAskiaFieldAPIError;

                // Success maps to HTTP 200 and any other mapped code to 400, so a web caller sees
                // only that split and not the specific error.
                if (result == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                }
                else
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                }
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "WebLogoutSimple", ex), EventLogEntryType.Error);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Builds one Project element with the ID as an attribute and the other fields as child
        /// elements.
        /// </summary>
        private XElement GetProjectElement(AskiaFieldApiLib.CodingProject project)
        {
            var projectElement = new XElement("Project");
            projectElement.Add(new XAttribute("projectID", project.lID));
            projectElement.Add(new XElement("Name", project.strName));
            projectElement.Add(new XElement("Description", project.strDescription));
            projectElement.Add(new XElement("SurveyID", project.lSurveyID));
            projectElement.Add(new XElement("CodedQuestion", project.strCodedQuestion));
            // The context string is parsed as XML and embedded as a child element rather than
            // text, so it must be well-formed with one root; a parse failure ends the whole
            // GetAgentCodingProjects call through its catch.
            projectElement.Add(new XElement("Context", XElement.Parse(project.strContext)));
            return projectElement;
        }
        /// <summary>
        /// Returns the token's coding projects and its role in each, as an xml root holding a
        /// Projects list and a parallel Roles list.
        /// </summary>
        public GetAgentCodingProjectsMsgOut GetAgentCodingProjects(GetAgentCodingProjectsMsgIn message)
        {
            try
            {
                var messageOut = new GetAgentCodingProjectsMsgOut();

                // Both out values come back as arrays, projects as objects and roles as ints,
                // matched by position.
                object pProjects = new VariantWrapper(new object());
                object pRoles = new VariantWrapper(new object());
                var errCode = FieldAPI.GetAgentCodingProjects(message.Token, ref pProjects, ref pRoles);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var xmlProjects = new XElement("Projects");
                    var xmlRoles = new XElement("Roles");
                    // These casts throw if the COM call returns arrays of other element types,
                    // which ends the call through the catch.
                    var projects = (object[])pProjects;
                    var roles = (int[])pRoles;
                    // The two arrays are paired by index, so they are used only when both exist
                    // and have equal length; otherwise the reply is still a success with empty
                    // Projects and Roles. For example, two projects with roles [1, 3] give two
                    // Project elements and Role entries pairing each project ID with 1 and 3.
                    if ( (projects != null) && (roles != null) && (projects.Count() == roles.Count()) )
                    {
                        for (int i = 0; i < projects.Count(); i++)
                        {
                            var project = (AskiaFieldApiLib.CodingProject)projects[i];
                            xmlProjects.Add(GetProjectElement(project));

                            var roleElement = new XElement("Role");
                            roleElement.Add(new XAttribute("projectID", project.lID));
                            roleElement.Add(new XAttribute("role", roles[i]));
                            xmlRoles.Add(roleElement);
                        }
                    }
                    // Output shape: xml root, then Projects, then Roles.
                    var xmlDocument = new XDocument
                        (
                            new XElement("xml", xmlProjects, xmlRoles)
                        );
                    messageOut.XML = xmlDocument.ToString();
                }
                else
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain the coding projects from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetAgentCodingProjects", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns the survey questions as XML; a success with no string gives an empty Questions
        /// element.
        /// </summary>
        public GetSurveyQuestionsMsgOut GetSurveyQuestions(GetSurveyQuestionsMsgIn message)
        {
            try
            {
                var messageOut = new GetSurveyQuestionsMsgOut();
                // Shortcuts must be non-null here, since ToArray is called on it before the COM
                // call.
                object shortcuts = new VariantWrapper(message.Shortcuts.ToArray()); // no shortcuts should return all
                object xmlString = new VariantWrapper("");
                var errCode = FieldAPI.GetSurveyQuestionsAsXML(message.Token, (int)message.SurveyID, ref shortcuts, ref xmlString);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var xmlResultString = (string)xmlString;
                    if (xmlResultString != null)
                    {
                        messageOut.XML = xmlResultString;
                    }
                    else
                    {
                        messageOut.XML = "<Questions />";
                    }
                }
                else
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain the survey questions from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetSurveyQuestions", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns one interview's XML; unlike GetInterviews, an empty string on success counts as
        /// a failure.
        /// </summary>
        public GetInterviewByIDMsgOut GetInterviewByID(GetInterviewByIDMsgIn message)
        {
            try
            {
                var messageOut = new GetInterviewByIDMsgOut();
                object xmlString = new VariantWrapper("");
                var errCode = FieldAPI.GetSurveyInterviewAsXML(message.Token, (int)message.SurveyID, (int)message.InterviewID, ref xmlString);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                switch (messageOut.eAskiaFieldAPIError)
                {
                    case eAskiaFieldAPIErrors.eNO_ERROR:
                        var xmlResult = (string)xmlString;
                        // Both null and zero-length results are rejected and turned into
                        // eERR_UNKNOWN.
                        if (xmlResult != null && 0 < xmlResult.Length)
                        {
                            messageOut.XML = xmlResult;
                        }
                        else
                        {
                            messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                            messageOut.AskiaFaultInfo = "Received a null or empty string for the interview from the CCA";
                        }
                        break;
                    case eAskiaFieldAPIErrors.eERR_INVALID_PASSWORD:
                        messageOut.AskiaFaultInfo = "Bad password or user ID";
                        break;
                    case eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED:
                        messageOut.AskiaFaultInfo = "Login expired";
                        break;
                    // No data yields an empty Interview element while the reply still carries
                    // eERR_NO_DATA, so callers must read the XML and the code together.
                    case eAskiaFieldAPIErrors.eERR_NO_DATA:
                        messageOut.XML = "<Interview/>";
                        break;
                    default:
                        messageOut.AskiaFaultInfo = string.Format("Failed to get interview from the CCA - error code: {0}", errCode);
                        break;
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetInterviewByID", ex), EventLogEntryType.Error);
                throw;
            }
        }


        /// <summary>
        /// Fetches interviews one at a time, wraps each parsed interview under Interviews inside an
        /// xml root, and stops at the first one that is not a success.
        /// </summary>
        public GetInterviewsByIDsMsgOut GetInterviewsByIDs(GetInterviewsByIDsMsgIn message)
        {
            try
            {
                var messageOut = new GetInterviewsByIDsMsgOut();
                var interviewsElement = new XElement("Interviews");
                // The error field is overwritten on each pass, so after the loop it holds the
                // result of the last interview requested. For example, with IDs 5, 7 and 9 and a
                // failure on 7, interview 9 is never requested and the reply carries the error for
                // 7.
                foreach( var interviewID in message.InterviewIDs )
                {
                    object xmlString = new VariantWrapper("");
                    var errCode = FieldAPI.GetSurveyInterviewAsXML(message.Token, (int)message.SurveyID, (int)interviewID, ref xmlString);
                    messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                    switch (messageOut.eAskiaFieldAPIError)
                    {
                        case eAskiaFieldAPIErrors.eNO_ERROR:
                            var xmlResult = (string)xmlString;
                            if (xmlResult != null && 0 < xmlResult.Length)
                            {
                                try
                                {
                                    // Each interview is parsed so it nests as an element;
                                    // malformed XML for one interview is logged with its survey
                                    // and interview IDs and ends the loop as eERR_UNKNOWN instead
                                    // of reaching the outer catch.
                                    interviewsElement.Add(XElement.Parse(xmlResult));
                                }
                                catch (System.Xml.XmlException e)
                                {
                                    WriteToEventLog(string.Format("Invalid interview XML received from the CCA.\n\tSurvey ID: {0}\n\tInterview ID: {1}\n\tException: \n{2}", message.SurveyID, interviewID, e.Message), EventLogEntryType.Error);
                                    messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                                    messageOut.AskiaFaultInfo = "Received invalid interview XML from the CCA";
                                }
                            }
                            else
                            {
                                messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                                messageOut.AskiaFaultInfo = "Received a null or empty string for an interview from the CCA";
                            }
                            break;
                        case eAskiaFieldAPIErrors.eERR_INVALID_PASSWORD:
                            messageOut.AskiaFaultInfo = "Bad password or user ID";
                            break;
                        case eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED:
                            messageOut.AskiaFaultInfo = "Login expired";
                            break;
                        // This sets XML to a lone Interview element and the check below then ends
                        // the loop, so the interviews gathered so far are not returned.
                        case eAskiaFieldAPIErrors.eERR_NO_DATA:
                            messageOut.XML = "<Interview/>"; // empty interview
                            break;
                        default:
                            messageOut.AskiaFaultInfo = string.Format("Failed to get interview from the CCA - error code: {0}", errCode);
                            break;
                    }
                    // Any non-success result, including eERR_NO_DATA, stops further requests.
                    if (eAskiaFieldAPIErrors.eNO_ERROR != messageOut.eAskiaFieldAPIError)
                    {
                        break;
                    }
                }

                // The combined document replaces XML only when every requested interview
                // succeeded; otherwise XML is either unset or the placeholder set above.
                if (eAskiaFieldAPIErrors.eNO_ERROR == messageOut.eAskiaFieldAPIError)
                {
                    var xmlDocument = new XDocument
                        (
                            new XElement("xml", interviewsElement)
                        );
                    messageOut.XML = xmlDocument.ToString();
                }

                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetInterviewsByIDs", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Asks for up to InterviewCount interviews of a coding project; only a null success result
        /// is an error, an empty string is passed through.
        /// </summary>
        public GetInterviewsMsgOut GetInterviews(GetInterviewsMsgIn message)
        {
            try
            {
                var messageOut = new GetInterviewsMsgOut();
                object xmlString = new VariantWrapper("");
                var errCode = FieldAPI.GetCodingProjectInterviewsAsXML(message.Token, (int)message.ProjectID, (int)message.InterviewCount, ref xmlString);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                switch (messageOut.eAskiaFieldAPIError)
                {
                    case eAskiaFieldAPIErrors.eNO_ERROR:
                        var xmlResult = (string)xmlString;
                        if (xmlResult != null)
                        {
                            messageOut.XML = xmlResult;
                        }
                        else
                        {
                            messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                            messageOut.AskiaFaultInfo = "Received a null string for the interviews from the CCA";
                        }
                        break;
                        case eAskiaFieldAPIErrors.eERR_INVALID_PASSWORD:
                        messageOut.AskiaFaultInfo = "Bad password or user ID";
                        break;
                    case eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED:
                        messageOut.AskiaFaultInfo = "Login expired";
                        break;
                    case eAskiaFieldAPIErrors.eERR_NO_DATA:
                        // No data returns an empty Interviews element while keeping eERR_NO_DATA
                        // as the code.
                        messageOut.XML = "<Interviews/>";
                        break;
                    default:
                        messageOut.AskiaFaultInfo = string.Format("Failed to get interviews from the CCA - error code: {0}", errCode);
                        break;
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetInterviews", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Collects the text of every Key element anywhere under the command, in document order, as
        /// ints; a non-numeric value makes Convert throw.
        /// </summary>
        private Array GetLoopIDs(XElement element)
        {
            return element.Descendants("Key").Select(key => Convert.ToInt32(key.Value)).ToArray();
        }
        /// <summary>
        /// Same as GetLoopIDs for ModalityID elements; the result is typed as Array because that is
        /// what the command fields take.
        /// </summary>
        private Array GetResponseIDs(XElement element)
        {
            return element.Descendants("ModalityID").Select(modalityID => Convert.ToInt32(modalityID.Value)).ToArray();
        }

        /// <summary>
        /// Sends each Question element of the input to the COM update call in document order, stops
        /// at the first failure, and collects the returned question XML. FailedOnIndex stays -1
        /// when all succeed, otherwise it is the zero-based position of the failing question. Other
        /// subscribed clients are then told which questions were applied.
        /// </summary>
        public UpdateMultipleQuestionsMsgOut UpdateMultipleQuestions(UpdateMultipleQuestionsMsgIn message)
        {
            try
            {
                // -1 marks that no question has failed; the loop and the notify step below both
                // depend on this marker.
                var messageOut = new UpdateMultipleQuestionsMsgOut() { FailedOnIndex = -1 };
                var xmlDocument = XDocument.Parse(message.QuestionsXML, LoadOptions.PreserveWhitespace);
                var updatedQuestionsXML = new XElement("Questions");
                var updatedQuestionIDList = new List<long>();

                int curIndex = 0;
                foreach (var questionXML in xmlDocument.Descendants("Question"))
                {
                    // The ID is recorded before the update is attempted, so the list always holds
                    // one more ID than the number applied when a failure occurs;
                    // Take(FailedOnIndex) below relies on this. A missing ID attribute makes the
                    // cast throw.
                    updatedQuestionIDList.Add((long)questionXML.Attribute("ID"));
                    object updatedQuestionXmlString = new VariantWrapper(new object());
                    // Each question is sent as its own serialized element, so the COM side
                    // receives one question per call.
                    var errCode = FieldAPI.UpdateSurveyQuestion(message.Token, (int)message.SurveyID, questionXML.ToString(), ref updatedQuestionXmlString);
                    messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                    messageOut.Success = messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR;
                    switch (messageOut.eAskiaFieldAPIError)
                    {
                        case eAskiaFieldAPIErrors.eNO_ERROR:
                            var updatedQuestionXML = (string)updatedQuestionXmlString;
                            if (updatedQuestionXML != null)
                            {
                                // Each returned question is wrapped in another Question element,
                                // so the output nests one Question inside another for each update.
                                updatedQuestionsXML.Add(new XElement("Question", XElement.Parse(updatedQuestionXML, LoadOptions.PreserveWhitespace)));
                            }
                            else
                            {
                                messageOut.Success = false;
                                messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                                messageOut.AskiaFaultInfo = "Received a null user identifier from the CCA";
                                messageOut.FailedOnIndex = curIndex;
                            }
                            break;
                        case eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED:
                            messageOut.AskiaFaultInfo = "Login expired";
                            messageOut.FailedOnIndex = curIndex;
                            break;
                        default:
                            messageOut.AskiaFaultInfo = string.Format("Failed to update the question against the CCA - error code: {0}", errCode);
                            messageOut.FailedOnIndex = curIndex;
                            break;
                    }
                    // Any branch that set FailedOnIndex ends the loop, so questions after the
                    // failing one are not sent.
                    if (-1 != messageOut.FailedOnIndex)
                    {
                        break;
                    }
                    ++curIndex;
                }
                // Notifies when all succeeded or when at least one question was applied before the
                // failure; a failure at index 0 notifies no one. For example, three questions
                // failing at index 2 notify the IDs of the first two.
                if ((-1 == messageOut.FailedOnIndex) || (0 < messageOut.FailedOnIndex))
                {
                    // With no Question elements the list is empty; the notify thread then rejects
                    // it and ends without informing anyone.
                    NotifyOfQuestionChanges(message.Token, message.SurveyID, 
                        ((-1 == messageOut.FailedOnIndex) ? 
                                updatedQuestionIDList : updatedQuestionIDList.Take(messageOut.FailedOnIndex)).ToList());
                }

                // Returns the questions updated so far even on failure, so the caller can tell
                // which ones were applied.
                messageOut.QuestionsXML = updatedQuestionsXML.ToString();
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "UpdateMultipleQuestions", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Updates a single question and returns the XML the COM call sends back; no subscriber is
        /// notified here.
        /// </summary>
        public UpdateQuestionMsgOut UpdateQuestion(UpdateQuestionMsgIn message)
        {
            try
            {
                var messageOut = new UpdateQuestionMsgOut();
                object updatedQuestionXmlString = new VariantWrapper(new object());
                var errCode = FieldAPI.UpdateSurveyQuestion(message.Token, (int)message.SurveyID, message.QuestionXML, ref updatedQuestionXmlString);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                // Success is derived from the mapped code, then cleared again below if the result
                // string is missing.
                messageOut.Success = messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR;
                switch (messageOut.eAskiaFieldAPIError)
                {
                    case eAskiaFieldAPIErrors.eNO_ERROR:
                        var updatedQuestionXMLString = (string)updatedQuestionXmlString;
                        if (updatedQuestionXMLString != null)
                        {
                            messageOut.QuestionXML = updatedQuestionXMLString;
                        }
                        else
                        {
                            messageOut.Success = false;
                            messageOut.eAskiaFieldAPIError = eAskiaFieldAPIErrors.eERR_UNKNOWN;
                            messageOut.AskiaFaultInfo = "Received a null user identifier from the CCA";
                        }
                        break;
                    case eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED:
                        messageOut.AskiaFaultInfo = "Login expired";
                        break;
                    default:
                        messageOut.AskiaFaultInfo = string.Format("Failed to update the question against the CCA - error code: {0}", errCode);
                        break;
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "UpdateQuestion", ex), EventLogEntryType.Error);
                throw;
            }
        }
        /// <summary>
        /// Converts Command elements into COM coding commands and runs them as one batch for a
        /// project. It opens its own activation context around the whole call, separate from the
        /// one used when the COM object was created.
        /// </summary>
        public ExecuteCommandsMsgOut ExecuteCommands(ExecuteCommandsMsgIn message)
        {
            using (var ac = new ContactCenter.ActivationContext())
            {
                string error = string.Empty;
                if (!ac.Initialise(Factory.Is64BitProcess ? "AskiaFieldApi64Root.manifest" : "AskiaFieldApi32Root.manifest", ref error))
                {
                    WriteToEventLog(error, EventLogEntryType.Error);
                }
                else
                {
                    WriteToEventLog(string.Format("Created activation context for '{0}'", (Factory.Is64BitProcess ? "AskiaFieldApi64Root.manifest" : "AskiaFieldApi32Root.manifest")), EventLogEntryType.Information);
                }

                // The activation context stays active through parsing and the COM call, since the
                // try block sits inside the using.
                try
                {
                    var messageOut = new ExecuteCommandsMsgOut();
                    var xmlDocument = XDocument.Parse(message.CommandsXML, LoadOptions.PreserveWhitespace);
                    // Every Command element in the document is used, however deeply nested.
                    var commandsXML = xmlDocument.Descendants("Command");
                    // The array is sized from a count of the same query, so it holds exactly one
                    // command per Command element.
                    var commandsCommandArray = new CodingCommand[commandsXML.Count()];
                    int cur = 0;
                    foreach (var e in commandsXML)
                    {
                        CodingCommand command = Factory.CreateCodingCommand();

                        // Every command is sent with type 0.
                        command.nType = 0;
                        // These explicit XElement conversions throw when the element is missing or
                        // not numeric, which ends the call through the catch below.
                        command.lInterviewID = (int)e.Element("InterviewID");
                        command.lQuestionID = (int)e.Element("QuestionID");
                        command.nDataType = (short)(int)e.Element("DataType");
                        command.lSurveyID = (int)message.SurveyID;
                        // Only closed and open types get answer data: closed sends loop keys and
                        // response IDs, open sends loop keys and the Value text. Numeric and date
                        // commands carry only their IDs and data type.
                        switch ((short)(int)e.Element("DataType"))
                        {
                            case (short)DataType.QT_CLOSED:
                                command.arrLoopIDs = GetLoopIDs(e);
                                command.arrResponses = GetResponseIDs(e);
                                break;
                            case (short)DataType.QT_OPEN:
                                command.arrLoopIDs = GetLoopIDs(e);
                                // A missing Value element gives a null response string rather than
                                // an exception.
                                command.strResponse = (string)e.Element("Value");
                                break;
                        }
                        commandsCommandArray[cur] = command;
                        ++cur;
                    }
                    // The whole array is passed by reference as a VARIANT so the COM call receives
                    // the batch in one call.
                    object codingCommandArray = new VariantWrapper(commandsCommandArray);
                    var errCode = FieldAPI.ExecuteBatchedCommands(message.Token, (int)message.ProjectID, ref codingCommandArray);
                    messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                    // Success reflects only the batch result; no per-command status is returned.
                    messageOut.Success = messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR;
                    if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eERR_LOGIN_EXPIRED)
                    {
                        messageOut.AskiaFaultInfo = "Login expired";
                    }
                    else if (messageOut.eAskiaFieldAPIError != eAskiaFieldAPIErrors.eNO_ERROR)
                    {
                        messageOut.AskiaFaultInfo = string.Format("Failed to execute the commands against the CCA - error code: {0}", errCode);
                    }
                    return messageOut;
                }
                catch (Exception ex)
                {
                    WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "ExecuteCommands", ex), EventLogEntryType.Error);
                    throw;
                }            
            }
        }

        /// <summary>
        /// Builds one Agent element with the ID as an attribute and first and last names as
        /// children.
        /// </summary>
        private XElement GetAgentElement(Agent agent)
        {
            var agentElement = new XElement("Agent");
            agentElement.Add(new XAttribute("agentID", agent.lID));
            agentElement.Add(new XElement("FirstName", agent.strFirstname));
            agentElement.Add(new XElement("LastName", agent.strSurname));
            return agentElement;
        }

        /// <summary>
        /// Reads the version from the assembly's full display name.
        /// </summary>
        private static Version ParseVersionNumber(Assembly assembly)
        {
            return new AssemblyName(assembly.FullName).Version;
        }
        /// <summary>
        /// Reports this service assembly's own four-part version, with no COM call.
        /// </summary>
        public GetServiceVersionMsgOut GetServiceVersion(GetServiceVersionMsgIn message)
        {
            try
            {
                var messageOut = new GetServiceVersionMsgOut();
                var version = ParseVersionNumber(Assembly.GetExecutingAssembly());
                messageOut.Major = version.Major;
                messageOut.Minor = version.Minor;
                messageOut.Build = version.Build;
                messageOut.Revision = version.Revision;
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetServiceVersion", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns all agents under an xml root; the COM call takes no token.
        /// </summary>
        public GetAgentListMsgOut GetAgentList(GetAgentListMsgIn message)
        {
            try
            {
                var messageOut = new GetAgentListMsgOut();

                object agents = new VariantWrapper(new object());
                var errCode = FieldAPI.GetAgentList(ref agents);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var xmlAgents = new XElement("Agents");
                    var agentsArray = (object[])agents;
                    if (agentsArray != null)
                    {
                        // The foreach casts each array element to Agent, so any other element type
                        // throws and ends the call through the catch.
                        foreach (Agent agent in agentsArray)
                        {
                            xmlAgents.Add(GetAgentElement(agent));
                        }
                    }
                    var xmlDocument = new XDocument
                        (
                            new XElement("xml", xmlAgents)
                        );
                    messageOut.XML = xmlDocument.ToString();
                }
                else
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain the agent list from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetAgentList", ex), EventLogEntryType.Error);
                throw;
            }
        }

        #region Web
        /// <summary>
        /// Web variant of GetAgentList that returns the XML or the error text as a raw UTF-8
        /// stream.
        /// </summary>
        public Stream WebGetAgentList()
        {
            try
            {
                var messageOutStr = string.Empty;

                object agents = new VariantWrapper(new object());
                var errCode = FieldAPI.GetAgentList(ref agents);
                var messageOutError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOutError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var xmlAgents = new XElement("Agents");
                    var agentsArray = (object[])agents;
                    if (agentsArray != null)
                    {
                        foreach (Agent agent in agentsArray)
                        {
                            xmlAgents.Add(GetAgentElement(agent));
                        }
                    }
                    var xmlDocument = new XDocument
                        (
                            new XElement("xml", xmlAgents)
                        );
                    messageOutStr = xmlDocument.ToString();
                }
                else
                {
                    // On failure the stream carries the plain error text in place of XML and the
                    // HTTP status is left unchanged, so a web caller must inspect the body.
                    messageOutStr = string.Format("Failed to obtain the agent list from the CCA - error code: {0}", errCode);
                }
                return new MemoryStream(Encoding.UTF8.GetBytes(messageOutStr));
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "WebGetAgentList", ex), EventLogEntryType.Error);
                throw;
            }
        }
        #endregion

        #region Web
        /// <summary>
        /// Returns the input wrapped in a fixed sentence as plain text, for example "abc" becomes
        /// "You said 'abc'".
        /// </summary>
        public Stream EchoWithGet(string text)
        {
            try
            {
                string echo = string.Format("You said '{0}'", text);
                var resultStream = new MemoryStream(Encoding.UTF8.GetBytes(echo));

                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain";
                return resultStream;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "EchoWithGet", ex), EventLogEntryType.Error);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Returns an agent's coding sessions for a project between two dates as XML; a success
        /// with no string gives an empty Sessions element.
        /// </summary>
        public GetCodingSessionsMsgOut GetCodingSessions(GetCodingSessionsMsgIn message)
        {
            try
            {
                var messageOut = new GetCodingSessionsMsgOut();
                object xmlString = new VariantWrapper("");

                var errCode = FieldAPI.GetCodingSessionsAsXML(message.Token, (int)message.AgentID, (int)message.ProjectID, message.StartDate, message.EndDate, ref xmlString);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var xmlResult = (string)xmlString;
                    if (xmlResult != null)
                    {
                        messageOut.XML = xmlResult;
                    }
                    else
                    {
                        messageOut.XML = "<Sessions />";
                    }
                }
                else
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain the coding sessions from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetCodingSessions", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Fetches the commands of each session in turn, wraps each in a Session element carrying
        /// the session ID, and returns them under an xml root; the loop stops at the first failing
        /// session.
        /// </summary>
        public GetCodingCommandsMsgOut GetCodingCommandsFromSessions(GetCodingCommandsFromSessionsMsgIn message)
        {
            try
            {
                var messageOut = new GetCodingCommandsMsgOut();

                var sessionsElement = new XElement("Sessions");
                // For example, sessions 4 and 8 give a Sessions element with two Session children
                // whose ID attributes are 4 and 8.
                foreach (var sessionID in message.SessionIDs)
                {
                    object xmlString = new VariantWrapper("");
                    var errCode = FieldAPI.GetCodingCommandsAsXML(message.Token, (int)sessionID, ref xmlString);
                    messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                    if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                    {
                        var xmlResult = (string)xmlString;
                        // A null result for a successful session is skipped, so that session is
                        // missing from the output without an error.
                        if (xmlResult != null)
                        {
                            // The commands string must parse as XML; a parse error is not caught
                            // here and ends the whole call through the outer catch.
                            var sessionElement = new XElement("Session",
                                new XAttribute("ID", sessionID),
                                XElement.Parse(xmlResult)
                                );
                            sessionsElement.Add(sessionElement);
                        }
                    }
                    else
                    {
                        // On failure XML is cleared, and the final assembly below is skipped, so
                        // no partial result is returned.
                        messageOut.AskiaFaultInfo = string.Format("Failed to obtain the coding commands from the CCA - error code: {0}", errCode);
                        messageOut.XML = string.Empty;
                    }
                    if (messageOut.eAskiaFieldAPIError != eAskiaFieldAPIErrors.eNO_ERROR)
                    {
                        break;
                    }
                }
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var xmlDocument = new XDocument
                        (
                            new XElement("xml", sessionsElement)
                        );
                    messageOut.XML = xmlDocument.ToString();
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetCodingCommandsFromSessions", ex), EventLogEntryType.Error);
                throw;
            }
        }
        /// <summary>
        /// Returns the commands of one session as XML; a success with no string gives an empty
        /// Commands element.
        /// </summary>
        public GetCodingCommandsMsgOut GetCodingCommands(GetCodingCommandsMsgIn message)
        {
            try
            {
                var messageOut = new GetCodingCommandsMsgOut();
                object xmlString = new VariantWrapper("");
                var errCode = FieldAPI.GetCodingCommandsAsXML(message.Token, (int)message.SessionID, ref xmlString);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var xmlResult = (string)xmlString;
                    if (xmlResult != null)
                    {
                        messageOut.XML = xmlResult;
                    }
                    else
                    {
                        messageOut.XML = "<Commands />";
                    }
                }
                else
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain the coding commands from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetCodingCommands", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns the IDs of agents assigned to a project.
        /// </summary>
        public GetCodingAgentsMsgOut GetCodingAgents(GetCodingAgentsMsgIn message)
        {
            try
            {
                var messageOut = new GetCodingAgentsMsgOut();
                object agentIDsObj = new VariantWrapper(new object());
                var errCode = FieldAPI.GetCodingAgents(message.Token, (int)message.ProjectID, ref agentIDsObj);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    int[] idsArray = (int[])agentIDsObj;
                    if( idsArray != null )
                    {
                        // The int IDs are widened to long; a null array leaves AgentIDs unset on a
                        // successful reply.
                        messageOut.AgentIDs = (from agentID in idsArray select Convert.ToInt64(agentID)).ToArray();
                    }
                }
                else
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain the agents for the project from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetCodingAgents", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Parses the COM version string into four numbers.
        /// </summary>
        public GetCCAVersionMsgOut GetCCAVersion(GetCCAVersionMsgIn message)
        {
            try
            {
                var messageOut = new GetCCAVersionMsgOut();
                object out_strVersion = new VariantWrapper("");
                var errCode = FieldAPI.GetFieldVersionEx(ref out_strVersion);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    var versionStr = (string)out_strVersion;
                    // Missing parts default to 0, for example "5.3.2" gives 5, 3, 2 and 0; a
                    // non-numeric part makes Convert throw and ends the call through the catch.
                    var versionArray = versionStr.Split('.');
                    messageOut.Major = (0 < versionArray.Count()) ? Convert.ToInt32(versionArray[0]) : 0;
                    messageOut.Minor = (1 < versionArray.Count()) ? Convert.ToInt32(versionArray[1]) : 0;
                    messageOut.Build = (2 < versionArray.Count()) ? Convert.ToInt32(versionArray[2]) : 0;
                    messageOut.Revision = (3 < versionArray.Count()) ? Convert.ToInt32(versionArray[3]) : 0;
                }
                else
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain the version number from the CCA - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                // The log also records the FieldVersion property so the string that failed to
                // parse can be compared with it.
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}\nFieldVersion property: {2}", "GetCCAVersion", ex, FieldAPI.FieldVersion), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Asks how much time the token's session has left; on failure the value is forced to 0.
        /// </summary>
        public GetSessionRemainingTimeMsgOut GetSessionRemainingTime(GetSessionRemainingTimeMsgIn message)
        {
            try
            {
                var messageOut = new GetSessionRemainingTimeMsgOut();

                int RemainingSessionTime = 0;
                var errCode = FieldAPI.GetRemainingSessionTime(message.Token, ref RemainingSessionTime);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError == eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    // The COM value is copied unchanged.
                    messageOut.SecondsRemaining = RemainingSessionTime;
                }
                else
                {
                    messageOut.SecondsRemaining = 0;
                    messageOut.AskiaFaultInfo = string.Format("Failed to obtain from the CCA the time remaining on the session - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "GetSessionRemainingTime", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Refreshes the token's session; only a non-success code produces a fault text.
        /// </summary>
        public KeepAliveMsgOut KeepAlive(KeepAliveMsgIn message)
        {
            try
            {
                var messageOut = new KeepAliveMsgOut();
                var errCode = FieldAPI.KeepAlive(message.Token);
                messageOut.eAskiaFieldAPIError = Enum.IsDefined(typeof(eAskiaFieldAPIErrors), errCode) ? (eAskiaFieldAPIErrors)errCode : eAskiaFieldAPIErrors.eERR_BUSY;
                if (messageOut.eAskiaFieldAPIError != eAskiaFieldAPIErrors.eNO_ERROR)
                {
                    messageOut.AskiaFaultInfo = string.Format("Failed to keep the session alive - error code: {0}", errCode);
                }
                return messageOut;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "KeepAlive", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Registers the calling duplex client's interest in a set of question IDs for one survey,
        /// so later question updates by other tokens reach it through its callback channel.
        /// </summary>
        public void SubscribeToQuestionChanges(SubscribeToQuestionChangesMsgIn message)
        {
            try
            {
                // The channel's session ID is stored so the entry can be found again when this
                // channel closes or faults.
                var clientSessionID = OperationContext.Current.Channel.SessionId;

                // Only works on a duplex channel, since the callback channel is taken from the
                // current operation context.
                var clientCallback = OperationContext.Current.GetCallbackChannel<IPostCodingClient>();

                // The dictionary and the nested lists are read by notify threads, so all changes
                // happen under the same lock.
                lock (_syncRoot)
                {
                    ClientCallBackInfo clientInfo = null;
                    // The first subscription for a token creates its entry. A later subscription
                    // reuses the entry and its watch lists, but takes the session ID and callback
                    // of the channel it came on, so a client that reconnects is notified again.
                    if (!_ClientsCallbackInfo.TryGetValue(message.Token, out clientInfo))
                    {
                        clientInfo = new ClientCallBackInfo { SessionID = clientSessionID, ClientCallbackChannel = clientCallback };
                        _ClientsCallbackInfo[message.Token] = clientInfo;
                    }
                    else
                    {
                        clientInfo.SessionID = clientSessionID;
                        clientInfo.ClientCallbackChannel = clientCallback;
                    }

                    // Each entry keeps at most one watch list per survey, created on first
                    // subscription to that survey.
                    var surveyInfo = clientInfo.ClientSubscriptionLists.FirstOrDefault(info => info.SurveyID == message.SurveyID);
                    if(surveyInfo == null )
                    {
                        surveyInfo = new UpdatedQuestionInfo { SurveyID = message.SurveyID };
                        clientInfo.ClientSubscriptionLists.Add(surveyInfo);
                    }

                    // Contains is checked lazily as each ID is added, so duplicates both already
                    // stored and within the message are skipped; for example, a stored [1] with
                    // incoming [1, 2, 2] becomes [1, 2].
                    foreach (var questionID in message.QuestionIDs.Where(questionID => !surveyInfo.QuestionIDs.Contains(questionID)))
                    {
                        surveyInfo.QuestionIDs.Add(questionID);
                    }
                }

                // Handlers are attached on every subscription call, so a channel subscribed
                // several times runs them several times; each run only clears the same callback
                // again.
                OperationContext.Current.Channel.Faulted += Channel_Faulted;
                OperationContext.Current.Channel.Closed += Channel_Closed;
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "SubscribeToQuestionChanges", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Runs on its own thread: under the lock it gathers, for every token other than the
        /// originator, the subscribed question IDs that appear in the update, then starts one
        /// callback thread per client after releasing the lock so no client call runs while the
        /// lock is held. All exceptions are swallowed, so a bad input simply ends the thread.
        /// </summary>
        private void ThreadNotifyOfQuestionChanges(object objectInfo /* actually a Tuple<originatingClientToken, surveyID, question IDs> */)
        {
            try
            {
                // The cast must match exactly the tuple built in NotifyOfQuestionChanges; any
                // other shape yields null and the thread ends without notifying.
                var infoTuple = objectInfo as Tuple<string, long, IList<long>>;
                if( infoTuple == null )
                {
                    throw new ArgumentNullException();
                }
                string originatingClientToken = infoTuple.Item1;
                long surveyID = infoTuple.Item2;
                var questionIDs = infoTuple.Item3;

                if (questionIDs == null)
                {
                    throw new ArgumentException("Null question IDs list");
                }

                if (!questionIDs.Any())
                {
                    throw new ArgumentException("No question IDs supplied");
                }

                // Keyed by callback channel, so if two tokens share one channel, that channel is
                // informed once with the later token's list.
                var queueDict = new Dictionary<IPostCodingClient, UpdatedQuestionInfo>();
                lock (_syncRoot)
                {
                    var clientListEnumerator = _ClientsCallbackInfo.GetEnumerator();
                    while (clientListEnumerator.MoveNext())
                    {
                        var currentClient = clientListEnumerator.Current;
                        // The token that made the change is never told about its own update.
                        if (originatingClientToken != currentClient.Key)
                        {
                            var surveyInfo = currentClient.Value.ClientSubscriptionLists.FirstOrDefault(info => info.SurveyID == surveyID);
                            if (surveyInfo != null)
                            {
                                if (currentClient.Value.ClientCallbackChannel != null)
                                {
                                    // For example, a client watching questions 1, 2 and 3 of the
                                    // same survey, given an update of 2 and 4, is informed of 2
                                    // only.
                                    var updatedQuestions = surveyInfo.QuestionIDs.Intersect(questionIDs).ToList();
                                    if (updatedQuestions.Any())
                                    {
                                        var updatedQuestionInfo = new UpdatedQuestionInfo {SurveyID = surveyID};
                                        updatedQuestionInfo.QuestionIDs.AddRange(updatedQuestions);
                                        // Clients whose callback was cleared on close or fault
                                        // were already skipped above, so only live channels reach
                                        // this queue.
                                        queueDict[currentClient.Value.ClientCallbackChannel] = updatedQuestionInfo;
                                    }
                                }
                            }
                        }
                    }
                }

                // One thread per client, so a slow or broken client does not delay the others.
                foreach (var kvp in queueDict)
                {
                    var clientCallbackThread = new Thread(ThreadCallClientWithQuestionChanges);
                    clientCallbackThread.Start(Tuple.Create(kvp.Key, kvp.Value));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Delivers one update to one client on its own thread; every failure, including a dead
        /// channel, is swallowed so nothing reaches the caller.
        /// </summary>
        private void ThreadCallClientWithQuestionChanges(object objectInfo /* actually Tuple<callback channel, updatedQuestionInfo> */)
        {
            try
            {
                var info = objectInfo as Tuple<IPostCodingClient, UpdatedQuestionInfo>;
                if (info == null)
                {
                    throw new ArgumentNullException();
                }

                var clientCallback = info.Item1;
                var updatedQuestionInfo = info.Item2;

                if (clientCallback == null)
                {
                    throw new ArgumentException("Null callback channel");
                }

                if (updatedQuestionInfo == null)
                {
                    throw new ArgumentException("Null question update info");
                }

                try
                {
                    clientCallback.Inform(updatedQuestionInfo);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hands the work to a new thread so the update operation can return without waiting for
        /// any client to be informed.
        /// </summary>
        private void NotifyOfQuestionChanges(string originatingClientToken, long surveyID, IList<long> questionIDs)
        {
            var notifyThread = new Thread(ThreadNotifyOfQuestionChanges);
            notifyThread.Start(Tuple.Create(originatingClientToken, surveyID, questionIDs));
        }

        /// <summary>
        /// Runs when a subscribed channel closes and clears that client's callback.
        /// </summary>
        void Channel_Closed(object sender, EventArgs e)
        {
            try
            {
                var channel = sender as IContextChannel;
                if (channel != null)
                {
                    UnsubscribeClient(channel);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs when a subscribed channel faults, with the same effect as a close.
        /// </summary>
        void Channel_Faulted(object sender, EventArgs e)
        {
            try
            {
                var channel = sender as IContextChannel;
                if (channel != null)
                {
                    UnsubscribeClient(channel);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the given question IDs from the token's list for one survey; an unknown token or
        /// survey, or an empty or null ID list, changes nothing.
        /// </summary>
        public void UnSubscribeToQuestionChanges(UnSubscribeToQuestionChangesMsgIn message)
        {
            try
            {
                if (message.QuestionIDs != null && message.QuestionIDs.Any())
                {
                    lock (_syncRoot)
                    {
                        ClientCallBackInfo clientInfo = null;
                        if (_ClientsCallbackInfo.TryGetValue(message.Token, out clientInfo))
                        {
                            var surveyInfo = clientInfo.ClientSubscriptionLists.FirstOrDefault(info => info.SurveyID == message.SurveyID);
                            if (surveyInfo != null)
                            {
                                foreach (var questionID in message.QuestionIDs)
                                {
                                    // Remove takes out one occurrence, which covers the ID fully
                                    // because subscription never stores duplicates.
                                    surveyInfo.QuestionIDs.Remove(questionID);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}", "UnSubscribeToQuestionChanges", ex), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Clears the callback of the entry whose stored session ID matches the channel, leaving
        /// the token's watch lists in place so a later subscription on the same token reuses them.
        /// </summary>
        private void UnsubscribeClient(IContextChannel channel)
        {
            try
            {
                if (channel != null && channel.SessionId != null)
                {
                    lock (_syncRoot)
                    {
                        // Only the first matching entry is cleared; the default pair returned when
                        // none matches is recognised below.
                        var itemToRemove = _ClientsCallbackInfo.FirstOrDefault(pair => pair.Value.SessionID == channel.SessionId);
                        // Comparing with a default pair is how a no-match result from
                        // FirstOrDefault is detected.
                        if (!itemToRemove.Equals(new KeyValuePair<string, ClientCallBackInfo>()))
                        {
                            // Clients with a null callback are skipped by the notify thread, so
                            // this stops delivery without deleting the entry.
                            itemToRemove.Value.ClientCallbackChannel = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts every token entry, including those whose callback has been cleared.
        /// </summary>
        public int GetListenersCount()
        {
            return _ClientsCallbackInfo.Count();
        }

        /// <summary>
        /// Guards the dictionary and every watch list inside it.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// One entry per login token, holding its latest session ID, callback channel and
        /// per-survey watch lists.
        /// </summary>
        private readonly Dictionary<string, ClientCallBackInfo> _ClientsCallbackInfo = new Dictionary<string, ClientCallBackInfo>();

        /// <summary>
        /// Compared with the DataType element of each command in ExecuteCommands; only QT_CLOSED
        /// and QT_OPEN select extra data there.
        /// </summary>
        public enum DataType
        {
            QT_CLOSED = 0,
            QT_NUMERIC = 1,
            QT_DATE = 2,
            QT_OPEN = 3,
        }
    }
}
