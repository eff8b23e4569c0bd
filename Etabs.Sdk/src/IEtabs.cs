using System.Collections.Generic;

namespace Etabs.Sdk
{
    /// <summary>دسترسیِ کنترل به ایتبس؛ میزبان (EtabsAccess) آن را پیاده می‌کند.</summary>
    public interface IEtabs
    {
        string ModelPath { get; }
        /// <summary>ETABSv1.cSapModel؛ کنترل آن را cast می‌کند.</summary>
        object SapModel { get; }
        /// <summary>ETABSv1.cOAPI</summary>
        object Application { get; }
        Table GetTable(string tableName);
        IList<string> GetTableNames();
        IList<string> GetStories();
        IList<string> GetLoadCases();
        IList<string> GetLoadCombos();
        void RunAnalysis();
        void Save();
    }
}
