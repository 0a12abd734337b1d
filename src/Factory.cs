/*
 * Creates field API objects by finding their classes by GUID among the library assembly's types
 * and instantiating them. GetAskiaFieldApiLib also copies the address, port and timeout factor
 * from application settings into the new object, and sets its module name. Each call builds a new
 * instance.
 */
using System;
using AskiaFieldApiLib;

namespace CodingService
{
    public class Factory
    {
        #region Factory
        public static bool Is64BitProcess
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
            get { return IntPtr.Size == 8; }
        }
        public static AskiaFieldApi GetAskiaFieldApiLib()
        {
            CodingService.Properties.Settings settings = new CodingService.Properties.Settings();
            Type fieldApiType = GetTypeFromCLSID(new Guid("C8C590E4-3690-417C-81BD-26732BA9CB42"));
            AskiaFieldApi fieldApi = (AskiaFieldApi)Activator.CreateInstance(fieldApiType);
            fieldApi.FieldIPAddress = settings.FieldIPAddress;
            fieldApi.FieldPort = settings.FieldPort;
            fieldApi.TimeOutFactor = settings.TimeOutFactor;
            fieldApi.FieldModule = "Kodim";
            return fieldApi;
        }

        public static AskiaFieldApiLib.CodingCommand CreateCodingCommand()
        {
            Guid commandClassID = new Guid("E4415997-1F21-45E3-ABA8-A0C524AA1F78");
            Type commandType = GetTypeFromCLSID(commandClassID);

            return (AskiaFieldApiLib.CodingCommand)Activator.CreateInstance(commandType);
        }

        /// <summary>
        /// Resolves a class by CLSID among the field API assembly's types: there is no COM
        /// registry on this platform.
        /// </summary>
        private static Type GetTypeFromCLSID(Guid clsid)
        {
            // Array.Find returns null when no type has that GUID. Activator.CreateInstance then
            // throws ArgumentNullException in either caller.
            return Array.Find(typeof(AskiaFieldApi).Assembly.GetTypes(), type => type.GUID == clsid);
        }
        #endregion
    }
}
