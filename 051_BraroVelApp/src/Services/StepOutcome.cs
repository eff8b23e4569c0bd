/*
 * Holds the result of one step: ok and cancelled flags, an error code, a headline, the step's
 * record, and lists of checks not passed or not applicable.
 */
using System.Collections.Generic;

namespace BraroVel.App.Services
{
    public class StepOutcome
    {
        public bool Ok;
        public bool Cancelled;
        public string ErrorCode;
        public string Headline;
        public ProjectState.StepRecord Record;
        public List<string> NotPassed = new List<string>();
        public List<string> NotApplicable = new List<string>();
    }
}
