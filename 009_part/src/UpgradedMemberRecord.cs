/*
 * Holds one applied section change, from either the direct upgrade or the column cascade;
 * IsCascade tells which.
 */
using ETABSv1;

public class UpgradedMemberRecord
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string RoleText { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public string Reason { get; set; }
    public bool IsCascade { get; set; }
}
