using System.Collections.Generic;

namespace BraroVel.App.Services
{
    /// <summary>One row of a code table: a city (and its province) with the table's value, row and page.</summary>
    public class CodeRow
    {
        public int Row;
        public string Name;
        public string Province;
        public int Value;
        public int Page;
    }

    /// <summary>A city looked up in a code table: one row, several to choose from, or names that are close.</summary>
    public class CodeMatch
    {
        public CodeRow Row;
        public List<CodeRow> Choices = new List<CodeRow>();
        public List<string> Similar = new List<string>();
    }
}
