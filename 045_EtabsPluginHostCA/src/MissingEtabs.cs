/*
 * Does for IEtabs what MissingCad does for ICad: every getter and method throws HostMismatch.Error
 * with the fixed ETABS host name, which HostMismatch.Api maps to ctx.Etabs.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;

namespace Etabs.PluginHost.CA
{
    // Stands in for ETABS when the plugin runs under another host: every use
    // reports the mismatch by name.
    internal class MissingEtabs : IEtabs
    {
        private readonly string _actualHost;

        public MissingEtabs(string actualHost)
        {
            _actualHost = actualHost;
        }

        /// <summary>
        /// Built fresh on each call and thrown by the caller, so members returning Table or lists
        /// compile without returning anything.
        /// </summary>
        private Exception Fail()
        {
            return HostMismatch.Error("ایتبس", _actualHost);
        }

        public string ModelPath { get { throw Fail(); } }
        public object SapModel { get { throw Fail(); } }
        public object Application { get { throw Fail(); } }

        public Table GetTable(string tableName) { throw Fail(); }
        public IList<string> GetTableNames() { throw Fail(); }
        public IList<string> GetStories() { throw Fail(); }
        public IList<string> GetLoadCases() { throw Fail(); }
        public IList<string> GetLoadCombos() { throw Fail(); }
        public void RunAnalysis() { throw Fail(); }
        public void Save() { throw Fail(); }
    }
}
