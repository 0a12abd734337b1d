using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml;

namespace CodingService
{
    public class CrossDomainService : ICrossDomainService
    {
        /// <summary>
        /// Answers cross-domain policy requests with the file's contents as a raw message.
        /// </summary>
        public Message ProvidePolicyFile()
        {
            try
            { 
                #region Take the policy from our file
                // Relative path resolves against the process current directory, which may differ
                // from the service folder; a missing file throws.
                using (FileStream fileStream = File.Open(@"ClientAccessPolicy.xml", FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    XmlReader reader = XmlReader.Create(fileStream);
                    // MessageVersion.None sends the XML with no SOAP envelope; the body is
                    // buffered so that the file is closed before the reply is written.
                    return Message.CreateMessage(MessageVersion.None, "", reader).CreateBufferedCopy(int.MaxValue).CreateMessage();
                }
                #endregion
            }
            catch (Exception ex)
            {
                #region Rethrow
                // Rethrowing with "throw ex" resets the stack trace to this line.
                throw ex;
                #endregion
            }
        }
    }
}
