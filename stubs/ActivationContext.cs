// Stand-in for the activation-context helper that loads the field API's COM manifest on
// Windows (see the README). This platform has no activation contexts, so Initialise always
// fails with the reason in error; its callers log that and go on.
using System;

namespace ContactCenter
{
    public class ActivationContext : IDisposable
    {
        public bool Initialise(string manifest, ref string error)
        {
            error = string.Format("Activation contexts are not available on this platform; '{0}' was not loaded", manifest);
            return false;
        }

        public void Dispose()
        {
        }
    }
}
