/*
 * Defines the request and reply data contracts that the coding service exchanges with its clients.
 * Most requests derive from StandardMessageIn and so carry a Token string. Every reply derives
 * from StandardMessageOut and so carries an error code and fault text. The version, agent-list and
 * login requests derive from nothing and carry no Token. Results travel mostly as XML strings,
 * besides a few typed fields such as IDs, version numbers and flags. Each [DataMember] is
 * serialized under its property name, so renaming a property changes what clients must send and
 * read.
 */
using System;
using System.Runtime.Serialization;

namespace CodingService
{
    /// <summary>
    /// Has no members, so the request carries nothing beyond its type.
    /// </summary>
    [DataContract]
    public class GetServiceVersionMsgIn
    {
        public GetServiceVersionMsgIn()
        {   
        }
    }

    [DataContract]
    public class GetServiceVersionMsgOut : StandardMessageOut
    {
        public GetServiceVersionMsgOut()
        {   
        }
        /// <summary>
        /// Major, Minor, Build and Revision are not set by the constructor, so they stay 0 until
        /// the handler fills them.
        /// </summary>
        [DataMember]
        public int Major { get; set; }
        [DataMember]
        public int Minor { get; set; }
        [DataMember]
        public int Build { get; set; }
        [DataMember]
        public int Revision { get; set; }    
    }


    [DataContract]
    public class GetAgentListMsgIn
    {
        public GetAgentListMsgIn()
        {
        }
    }

    [DataContract]
    public class GetAgentListMsgOut : StandardMessageOut
    {
        public GetAgentListMsgOut()
        {
            // XML starts as an empty string, not null, for replies built in code.
            // DataContractSerializer does not run constructors when deserializing, so a received
            // message that lacks the member holds null.
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }

    [DataContract]
    public class LoginMsgIn
    {
        /// <summary>
        /// There is no parameterless constructor. This does not stop deserialization, because
        /// DataContractSerializer creates the object without calling any constructor.
        /// </summary>
        public LoginMsgIn(Int64 userID, String password)
        {
            UserID = userID;
            Password = password;
        }
        [DataMember]
        public Int64 UserID { get; set; }
        [DataMember]
        public String Password { get; set; }  
    }

    [DataContract]
    public class LoginByNameMsgIn
    {
        /// <summary>
        /// Identifies the user by name rather than by the numeric ID that LoginMsgIn uses, with the
        /// same password member.
        /// </summary>
        public LoginByNameMsgIn(String username, String password)
        {
            UserName = username;
            Password = password;
        }
        [DataMember]
        public String UserName { get; set; }
        [DataMember]
        public String Password { get; set; }
    }

    [DataContract]
    public class LoginMsgOut : StandardMessageOut
    {
        public LoginMsgOut()
        {
            // Token is empty until the handler sets it, so an empty Token in a reply built in code
            // means none was assigned.
            Token = String.Empty;
        }
        [DataMember]
        public String Token { get; set; }
    }

    /// <summary>
    /// Adds nothing to StandardMessageIn; the inherited Token is the whole request.
    /// </summary>
    [DataContract]
    public class LogoutMsgIn : StandardMessageIn
    {
        public LogoutMsgIn()
        {
        }
    }

    [DataContract]
    public class LogoutMsgOut : StandardMessageOut
    {
        public LogoutMsgOut()
        {
        }
    }

    [DataContract]
    public class GetAgentCodingProjectsMsgIn : StandardMessageIn
    {
        public GetAgentCodingProjectsMsgIn()
        {
        }
    }

    [DataContract]
    public class GetAgentCodingProjectsMsgOut : StandardMessageOut
    {
        public GetAgentCodingProjectsMsgOut()
        {
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }

    [DataContract]
    public class GetSurveyQuestionsMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 SurveyID { get; set; }
        /// <summary>
        /// Shortcuts is never initialized here, so it is null unless the sender supplies an array.
        /// </summary>
        [DataMember]
        public String[] Shortcuts { get; set; }
        public GetSurveyQuestionsMsgIn()
        {
        }
    }

    [DataContract]
    public class GetSurveyQuestionsMsgOut : StandardMessageOut
    {
        public GetSurveyQuestionsMsgOut()
        {
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }

    [DataContract]
    public class GetInterviewsMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 ProjectID { get; set; }
        /// <summary>
        /// InterviewCount is an Int64 count, not an ID; it defaults to 0 when unset.
        /// </summary>
        [DataMember]
        public Int64 InterviewCount { get; set; }
        public GetInterviewsMsgIn()
        {
        }
    }

    [DataContract]
    public class GetInterviewsMsgOut : StandardMessageOut
    {
        public GetInterviewsMsgOut()
        {
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }


    [DataContract]
    public class GetInterviewsByIDsMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 SurveyID { get; set; }
        /// <summary>
        /// InterviewIDs takes an array of IDs within one SurveyID; GetInterviewByIDMsgIn below
        /// takes a single ID. The array is null if omitted.
        /// </summary>
        [DataMember]
        public Int64[] InterviewIDs { get; set; }
        public GetInterviewsByIDsMsgIn()
        {
        }
    }

    [DataContract]
    public class GetInterviewsByIDsMsgOut : StandardMessageOut
    {
        public GetInterviewsByIDsMsgOut()
        {
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }

    [DataContract]
    public class GetInterviewByIDMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 SurveyID { get; set; }
        [DataMember]
        public Int64 InterviewID { get; set; }
        public GetInterviewByIDMsgIn()
        {
        }
    }

    [DataContract]
    public class GetInterviewByIDMsgOut : StandardMessageOut
    {
        public GetInterviewByIDMsgOut()
        {
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }

    [DataContract]
    public class ExecuteCommandsMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 ProjectID { get; set; }
        [DataMember]
        public Int64 SurveyID { get; set; }
        [DataMember]
        public String CommandsXML { get; set; }
        public ExecuteCommandsMsgIn() { }
    }

    [DataContract]
    public class ExecuteCommandsMsgOut : StandardMessageOut
    {
        public ExecuteCommandsMsgOut()
        {
            // Success starts true, so a reply built in code reports success unless the handler
            // sets it to false. A deserialized reply that lacks the member reads false, because
            // the constructor is skipped and bool defaults to false.
            Success = true;
        }
        [DataMember]
        public Boolean Success { get; set; }
    }

    [DataContract]
    public class UpdateQuestionMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 ProjectID { get; set; }
        [DataMember]
        public Int64 SurveyID { get; set; }
        [DataMember]
        public String QuestionXML { get; set; }
        public UpdateQuestionMsgIn() { }
    }

    [DataContract]
    public class UpdateQuestionMsgOut : StandardMessageOut
    {
        public UpdateQuestionMsgOut()
        {
            // Both defaults apply to replies built in code: Success true and QuestionXML empty.
            Success = true;
            QuestionXML = String.Empty;
        }
        [DataMember]
        public Boolean Success { get; set; }
        [DataMember]
        public String QuestionXML { get; set; }
    }

    [DataContract]
    public class UpdateMultipleQuestionsMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 ProjectID { get; set; }
        [DataMember]
        public Int64 SurveyID { get; set; }
        /// <summary>
        /// QuestionsXML carries several questions in one string, where UpdateQuestionMsgIn carries
        /// one in QuestionXML.
        /// </summary>
        [DataMember]
        public String QuestionsXML { get; set; }
        public UpdateMultipleQuestionsMsgIn() { }
    }

    [DataContract]
    public class UpdateMultipleQuestionsMsgOut : StandardMessageOut
    {
        public UpdateMultipleQuestionsMsgOut()
        {
            Success = true;
            // The two defaults agree: Success true and FailedOnIndex -1 both describe the
            // no-failure state.
            FailedOnIndex = -1;
            QuestionsXML = String.Empty;
        }
        [DataMember]
        public Boolean Success { get; set; }
        [DataMember]
        public Int32 FailedOnIndex { get; set; } // the index where it failed, -1 for no error (success)
        [DataMember]
        public String QuestionsXML { get; set; }
    }


    [DataContract]
    public class GetCodingSessionsMsgOut : StandardMessageOut
    {
        public GetCodingSessionsMsgOut()
        {
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }

    [DataContract]
    public class GetCodingSessionsMsgIn : StandardMessageIn
    {
        #region Class properties
        [DataMember]
        public Int64 AgentID { get; set; }
        [DataMember]
        public Int64 ProjectID { get; set; }
        /// <summary>
        /// StartDate and EndDate default to DateTime.MinValue when the sender leaves them unset.
        /// </summary>
        [DataMember]
        public DateTime StartDate { get; set; }
        [DataMember]
        public DateTime EndDate { get; set; }
        #endregion

        #region Empty constructor
        public GetCodingSessionsMsgIn()
        { }
        #endregion
    }

    [DataContract]
    public class GetCodingCommandsMsgOut : StandardMessageOut
    {
        public GetCodingCommandsMsgOut()
        {
            XML = String.Empty;
        }
        [DataMember]
        public String XML { get; set; }
    }

    [DataContract]
    public class GetCodingCommandsMsgIn : StandardMessageIn
    {
        #region Class properties
        /// <summary>
        /// SessionID is an Int64 here, unlike the string SessionID kept in ClientCallBackInfo.
        /// </summary>
        [DataMember]
        public Int64 SessionID { get; set; }
        #endregion
        
        #region Empty constructor
        public GetCodingCommandsMsgIn()
        { }
        #endregion
    }

    [DataContract]
    public class GetCodingCommandsFromSessionsMsgIn : StandardMessageIn
    {
        #region Class properties
        /// <summary>
        /// Takes several session IDs in one request, where GetCodingCommandsMsgIn takes one. The
        /// array is null if omitted.
        /// </summary>
        [DataMember]
        public Int64[] SessionIDs { get; set; }
        #endregion
        
        #region Empty constructor
        public GetCodingCommandsFromSessionsMsgIn()
        { }
        #endregion
    }

    [DataContract]
    public class GetCodingAgentsMsgIn : StandardMessageIn
    {
        #region Class properties
        [DataMember]
        public Int64 ProjectID { get; set; }
        #endregion

        #region Empty constructor
        public GetCodingAgentsMsgIn()
        { }
        #endregion
    }

    [DataContract]
    public class GetCodingAgentsMsgOut : StandardMessageOut
    {
        public GetCodingAgentsMsgOut()
        {
        }
        /// <summary>
        /// AgentIDs has no initializer, unlike the XML strings in other replies, so it is null
        /// until the handler assigns an array.
        /// </summary>
        [DataMember]
        public Int64[] AgentIDs { get; set; }
    }
    [DataContract]
    public class GetCCAVersionMsgIn
    {
        public GetCCAVersionMsgIn()
        {
        }
    }

    [DataContract]
    public class GetCCAVersionMsgOut : StandardMessageOut
    {
        public GetCCAVersionMsgOut()
        {
        }
        /// <summary>
        /// Int32 and int are the same type, so these fields match the ones in
        /// GetServiceVersionMsgOut.
        /// </summary>
        [DataMember]
        public Int32 Major { get; set; }
        [DataMember]
        public Int32 Minor { get; set; }
        [DataMember]
        public Int32 Build { get; set; }
        [DataMember]
        public Int32 Revision { get; set; }
    }
    [DataContract]
    public class SubscribeToQuestionChangesMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 SurveyID { get; set; }
        /// <summary>
        /// Has the same members as UnSubscribeToQuestionChangesMsgIn: one survey and the IDs of the
        /// questions within it.
        /// </summary>
        [DataMember]
        public Int64[] QuestionIDs { get; set; }
        public SubscribeToQuestionChangesMsgIn()
        {
        }
    }

    [DataContract]
    public class UnSubscribeToQuestionChangesMsgIn : StandardMessageIn
    {
        [DataMember]
        public Int64 SurveyID { get; set; }
        [DataMember]
        public Int64[] QuestionIDs { get; set; }
        public UnSubscribeToQuestionChangesMsgIn()
        {
        }
    }

    [DataContract]
    public class GetSessionRemainingTimeMsgIn : StandardMessageIn
    {
        public GetSessionRemainingTimeMsgIn()
        {
        }
    }

    [DataContract]
    public class GetSessionRemainingTimeMsgOut : StandardMessageOut
    {
        public GetSessionRemainingTimeMsgOut()
        {
        }
        /// <summary>
        /// SecondsRemaining defaults to 0 when the handler does not set it.
        /// </summary>
        [DataMember]
        public Int32 SecondsRemaining { get; set; }
    }

    [DataContract]
    public class KeepAliveMsgIn : StandardMessageIn
    {
        /// <summary>
        /// Carries only the inherited Token.
        /// </summary>
        public KeepAliveMsgIn()
        {
        }
    }

    [DataContract]
    public class KeepAliveMsgOut : StandardMessageOut
    {
        public KeepAliveMsgOut()
        {
        }
    }
}
