/*
 * Plain data holders: MusicPlanStep describes one numbered plan step as text fields, and
 * BrainEvaluation carries one assessment's done flags, text corrections and position in the plan.
 */
using System;

namespace StageSimWASAPI
{
    public class MusicPlanStep
    {
        public int Step { get; set; }
        /// <summary>
        /// Strings start empty rather than null.
        /// </summary>
        public string Action { get; set; } = "";
        public string Value { get; set; } = "";
        public string DoneWhen { get; set; } = "";
    }

    public class BrainEvaluation
    {
        public bool StepDone;
        public bool GoalDone;
        public string GenreCorrection = "";
        public string SectionCorrection = "";
        public string ModeSuggestion = "";
        public string EnergyAssessment = "";
        public string Suggestion = "";
        public string Goal = "";
        public int PlanIndex;
        public int PlanCount;
    }
}
