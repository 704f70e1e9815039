using Selrelia.Core.IO;
using Selrelia.Core.Model;

namespace Selrelia.Core.Protocol
{
    /// <summary>One open question waiting for a human verdict, with everything needed to show it
    /// and to record one: the rubric, the participant's own text and the attachments —
    /// in one place, so no second request is made to display it.</summary>
    public class ReviewQueueItem
    {
        public string AttemptId { get; set; } = "";
        public string Participant { get; set; } = "";
        public string QuestionId { get; set; } = "";
        public string QuestionText { get; set; } = "";
        public string QuestionImageId { get; set; }
        /// <summary>
        /// Starts as an empty list, so an item without attachments never has it null.
        /// </summary>
        public System.Collections.Generic.List<AttachmentRef> Attachments { get; set; } = new System.Collections.Generic.List<AttachmentRef>();
        public string Rubric { get; set; }
        public double MaxPoints { get; set; }
        /// <summary>
        /// No initializer: Rubric and Text stay null unless set.
        /// </summary>
        public string Text { get; set; }
        /// <summary>The current manual verdict, if one has already been recorded.</summary>
        public ManualGrade Grade { get; set; }
    }
}
