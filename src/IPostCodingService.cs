/*
 * Declares the contracts and data types that clients use to reach the coding service.
 * Request/response calls take a MsgIn object and return a MsgOut object whose error field uses the
 * numbers of eAskiaFieldAPIErrors. Clients that want to hear of question edits open a sessionful
 * duplex channel and subscribe through IPostCodingServiceDuplex. That contract names
 * IPostCodingClient as its callback, so the service pushes UpdatedQuestionInfo back over the same
 * channel. Operations that carry WebGet or WebInvoke can also be reached through plain HTTP web
 * endpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CodingService
{
    /// <summary>
    /// Codes returned by the field API as plain int; eNO_ERROR is 0.
    /// </summary>
    public enum eAskiaFieldAPIErrors
    {
        eNO_ERROR = 0,
        eERR_UNKNOWN = 1,
        eERR_BUSY = 2,
        eERR_INVALID_PASSWORD = 3,
        eERR_LOGIN_EXPIRED = 4,
        eERR_NO_DATA = 5,
    }

    [DataContract]
    public class UpdatedQuestionInfo
    {
        /// <summary>
        /// The list is only made here. DataContractSerializer does not run constructors when it
        /// deserializes, so a received instance whose message lacks QuestionIDs can still hold
        /// null.
        /// </summary>
        public UpdatedQuestionInfo()
        {
            QuestionIDs = new List<long>();
        }
        [DataMember]
        public Int64 SurveyID { get; set; }
        [DataMember]
        public List<long> QuestionIDs { get; set; }
    }

    /// <summary>
    /// Clients implement this interface and the service calls it. Inform is one-way, so the service
    /// gets no reply and no fault back from the client.
    /// </summary>
    public interface IPostCodingClient
    {
        [OperationContract(IsOneWay = true)]
        void Inform(UpdatedQuestionInfo updatedQuestionInfo);
    }

    /// <summary>
    /// This Namespace goes into the SOAP action and the message element names. A client built from
    /// its own copy of the interface must use the same value, or its calls will not match.
    /// </summary>
    [ServiceContract(Namespace = "http://askia.com/webservices/")]
    public interface IPostCodingService
    {
        [OperationContract]
        LoginMsgOut Login(LoginMsgIn messageIn);
        [OperationContract]
        LoginMsgOut LoginByName(LoginByNameMsgIn messageIn);
        [OperationContract]
        LogoutMsgOut Logout(LogoutMsgIn message);
        /// <summary>
        /// Takes the token directly and returns nothing, so a caller cannot tell whether the logout
        /// worked.
        /// </summary>
        [OperationContract]
        void LogoutSimple(string token);
        /// <summary>
        /// With a Stream as its only parameter, WCF passes the raw POST body to the operation
        /// unparsed. The tests post it as a form, "token=...".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void WebLogoutSimple(Stream input);
        [OperationContract]
        GetAgentCodingProjectsMsgOut GetAgentCodingProjects(GetAgentCodingProjectsMsgIn message);
        [OperationContract]
        GetSurveyQuestionsMsgOut GetSurveyQuestions(GetSurveyQuestionsMsgIn message);
        [OperationContract]
        GetInterviewByIDMsgOut GetInterviewByID(GetInterviewByIDMsgIn message);
        [OperationContract]
        GetInterviewsByIDsMsgOut GetInterviewsByIDs(GetInterviewsByIDsMsgIn message);
        [OperationContract]
        GetInterviewsMsgOut GetInterviews(GetInterviewsMsgIn message);
        [OperationContract]
        UpdateMultipleQuestionsMsgOut UpdateMultipleQuestions(UpdateMultipleQuestionsMsgIn message);
        [OperationContract]
        UpdateQuestionMsgOut UpdateQuestion(UpdateQuestionMsgIn message);
        [OperationContract]
        ExecuteCommandsMsgOut ExecuteCommands(ExecuteCommandsMsgIn message);
        [OperationContract]
        GetServiceVersionMsgOut GetServiceVersion(GetServiceVersionMsgIn message);
        [OperationContract]
        GetAgentListMsgOut GetAgentList(GetAgentListMsgIn message);
        /// <summary>
        /// Returning a Stream makes WCF send the body exactly as written rather than serializing
        /// it. With no UriTemplate, the path is the method name.
        /// </summary>
        [OperationContract]
        [WebGet]
        Stream WebGetAgentList();
        /// <summary>
        /// Under the default web template, the text parameter is read from the query string, as in
        /// EchoWithGet?text=hi.
        /// </summary>
        [OperationContract]
        [WebGet]
        Stream EchoWithGet(string text);
        [OperationContract]
        GetCodingSessionsMsgOut GetCodingSessions(GetCodingSessionsMsgIn message);
        [OperationContract]
        GetCodingCommandsMsgOut GetCodingCommandsFromSessions(GetCodingCommandsFromSessionsMsgIn message);
        [OperationContract]
        GetCodingCommandsMsgOut GetCodingCommands(GetCodingCommandsMsgIn message);
        [OperationContract]
        GetCodingAgentsMsgOut GetCodingAgents(GetCodingAgentsMsgIn message);
        [OperationContract]
        GetCCAVersionMsgOut GetCCAVersion(GetCCAVersionMsgIn message);
        [OperationContract]
        GetSessionRemainingTimeMsgOut GetSessionRemainingTime(GetSessionRemainingTimeMsgIn message);
        [OperationContract]
        KeepAliveMsgOut KeepAlive(KeepAliveMsgIn message);
        /// <summary>
        /// The hosted tests call this to check that a subscription was registered.
        /// </summary>
        [OperationContract]
        int GetListenersCount();
    }

    /// <summary>
    /// Question-change subscriptions; needs a sessionful duplex transport for the callbacks.
    /// </summary>
    [ServiceContract(Namespace = "http://askia.com/webservices/", SessionMode = SessionMode.Required, CallbackContract = typeof(IPostCodingClient))]
    public interface IPostCodingServiceDuplex
    {
        /// <summary>
        /// Notifications reach the client through the callback of this call's duplex channel, so
        /// the client must keep that channel open to receive Inform calls.
        /// </summary>
        [OperationContract]
        void SubscribeToQuestionChanges(SubscribeToQuestionChangesMsgIn message);
        [OperationContract]
        void UnSubscribeToQuestionChanges(UnSubscribeToQuestionChangesMsgIn message);
    }
}
