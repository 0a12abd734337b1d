/*
 * Base data contracts that the service messages derive from. StandardMessageIn adds a Token.
 * StandardMessageOut adds an error code and fault text.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CodingService
{
    [DataContract]
    public class StandardMessageOut
    {
        public StandardMessageOut()
        {
            // eNO_ERROR and empty fault text are the defaults, so a reply reports an error only
            // where code assigns one.
            eAskiaFieldAPIError = eAskiaFieldAPIErrors.eNO_ERROR;
            AskiaFaultInfo = String.Empty;
        }

        [DataMember]
        public eAskiaFieldAPIErrors eAskiaFieldAPIError { get; set; }
        [DataMember]
        public String AskiaFaultInfo { get; set; }
    }

    [DataContract]
    public class StandardMessageIn
    {
        public StandardMessageIn()
        {
            Token = String.Empty;
        }
        [DataMember]
        public String Token { get; set; }
    }
}
