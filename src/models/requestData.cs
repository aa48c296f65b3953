/*
 * Request envelope: an eventID and addInfo, which clients fill with encData and encHashData.
 */
namespace BELVITRA.models
{
    public class requestData
    {
        public string eventID { get; set; }
        public Dictionary<string, object> addInfo { get; set; }
    }
}
