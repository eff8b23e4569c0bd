using System;

namespace Etabs.PluginHost
{
    /// <summary>ایتبس یا مدل باز نشد؛ پیامش برای کاربر نوشته شده است.</summary>
    public class EtabsOpenException : Exception
    {
        public EtabsOpenException(string message) : base(message) { }
        public EtabsOpenException(string message, Exception inner) : base(message, inner) { }
    }
}
