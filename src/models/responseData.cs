/*
 * Reply envelope: eventID, an rStatus code and rData, which starts empty so entries can be added
 * directly.
 */
namespace BELVITRA.models
{
    public class responseData
    {
        public string eventID { get; set; }
        public int rStatus { get; set; }
        public Dictionary<string, object> rData { get; set; } = new Dictionary<string, object>();
    }
}
