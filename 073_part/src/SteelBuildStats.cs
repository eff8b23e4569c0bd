/*
 * Holds public counters, total height in metres, base and roof story names and a list of warnings
 * for a steel build; counters start at zero, both story names start as "Story1", and both lists
 * start empty.
 */
using System.Collections.Generic;

public class SteelBuildStats
{
    public int StoryCount;
    public int ColumnsCreated;
    public int MainBeamsCreated;
    public int MomentBeamsCount;
    public int PinnedMainBeamsCount;
    public int SecondaryBeamsCreated;
    public int BracesCreated;
    public int SlabsCreated;
    public int VoidsCreated;
    public int WallsCreated;
    public double TotalHeightM;
    public string BaseStoryName = "Story1";
    public string RoofStoryName = "Story1";
    public List<string> StoryNames = new List<string>();
    public List<string> Warnings = new List<string>();
}
