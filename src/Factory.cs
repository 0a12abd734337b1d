using System;
using AskiaFieldApiLib;

namespace CodingService
{
    public class Factory
    {
        #region Factory
        /// <summary>
        /// Pointer size is 8 bytes only in a 64-bit process.
        /// </summary>
        public static bool Is64BitProcess
        {
            get { return IntPtr.Size == 8; }
        }
        /// <summary>
        /// Builds a new COM client on each call with settings read at that time; settings changes
        /// apply to clients created afterwards.
        /// </summary>
        public static AskiaFieldApi GetAskiaFieldApiLib()
        {
            CodingService.Properties.Settings Settings = new CodingService.Properties.Settings();
            // Resolves the class by CLSID among the field API assembly's types: there is no COM
            // registry on this platform.
            Type Type = Array.Find(typeof(AskiaFieldApi).Assembly.GetTypes(), type => type.GUID == new Guid("C8C590E4-3690-417C-81BD-26732BA9CB42"));
            AskiaFieldApi AskiaFieldApiLib = (AskiaFieldApi)Activator.CreateInstance(Type);
            AskiaFieldApiLib.FieldIPAddress = Settings.FieldIPAddress;
            AskiaFieldApiLib.FieldPort = Settings.FieldPort;
            AskiaFieldApiLib.TimeOutFactor = Settings.TimeOutFactor;
            // Every client from this factory reports the same fixed module name to the field
            // system.
            AskiaFieldApiLib.FieldModule = "Kodim";
            return AskiaFieldApiLib;
        }

        public static AskiaFieldApiLib.CodingCommand CreateCodingCommand()
        {
            // Activation fails if this CLSID is not registered; the cast throws if the object
            // lacks CodingCommand.
            Guid Guid = new Guid("E4415997-1F21-45E3-ABA8-A0C524AA1F78");
            Type Type = Array.Find(typeof(AskiaFieldApiLib.CodingCommand).Assembly.GetTypes(), type => type.GUID == Guid);
            Object Interface = Activator.CreateInstance(Type);

            return (AskiaFieldApiLib.CodingCommand) Interface;
        }
        #endregion
    }
}
