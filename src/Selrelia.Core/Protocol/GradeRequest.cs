namespace Selrelia.Core.Protocol
{
    /// <summary>A human verdict on one open question of a submitted attempt.</summary>
    public class GradeRequest
    {
        /// <summary>
        /// Fields missing from the request keep these empty defaults instead of null.
        /// </summary>
        public string QuestionId { get; set; } = "";
        public double Points { get; set; }
        public string Comment { get; set; } = "";
    }

    public class ReasonRequest
    {
        public string Reason { get; set; } = "";
        public bool EndActive { get; set; }
    }
}
