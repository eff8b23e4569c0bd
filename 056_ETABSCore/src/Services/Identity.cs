using System;
using System.Security.Cryptography;
using System.Text;

namespace ETABS.Core.Services
{
    /// <summary>Who runs the program: this machine's id (author of the plug-ins made here) and the test-account flag.</summary>
    public static class Identity
    {
        static string _hwid;

        /// <summary>A stable id of this machine and user: 16 hex digits of a SHA-256.</summary>
        public static string Hwid
        {
            get
            {
                if (_hwid == null)
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                        _hwid = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                    }
                return _hwid;
            }
        }

        /// <summary>A test account the server marked; none without the server.</summary>
        public static bool IsTestAccount { get { return false; } }
        public static string TestLabel { get { return ""; } }
    }
}
