/*
 * Holds a cause-of-death result: stem and full code with their URIs, a report, a reject flag, and
 * error and warning texts.
 */
namespace ICDAPI.Models
{
    public class UnderlyingCauseOfDeath
    {
        public string StemCode { get; set; }
        public string StemURI { get; set; }
        public string Code { get; set; }
        public string URI { get; set; }
        public string Report{ get; set; }
        public bool Reject { get; set; }
        public string Error { get; set; }
        public string Warning { get; set; }
    }
}
