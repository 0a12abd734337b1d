/*
 * Holds one client's callback channel, a session ID that starts empty, and its question
 * subscription list, which starts empty.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using AskiaFieldApiLib;

namespace CodingService
{
    public class ClientCallBackInfo
    {
        public IPostCodingClient ClientCallbackChannel;
        public string SessionID = String.Empty;
        public List<UpdatedQuestionInfo> ClientSubscriptionLists = new List<UpdatedQuestionInfo>();

    }  
}
