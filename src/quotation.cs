/*
 * Runs the pharmacy quotation flow: a quote is created, listed for its pharmacy, answered with an
 * amount, rejected, or moved to a new status. Every public method first AES-decrypts the encData
 * payload, using the request's guid header as the key. It then loads the caller's user row by uId
 * and checks a hash of the decrypted text against encHashData, decrypted with that row's _KEY; a
 * mismatch returns rCode 101. Methods that change an existing quote then confirm through
 * isPartyToQuote that the caller belongs to it, record an audit transaction, write
 * e_pharmacy_quotes, and mostly raise a notification through commonFunction. Any exception is
 * reported as rCode 105 together with the exception message.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using BELVITRA.models;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Net.Http.Headers;
using Org.BouncyCastle.Asn1.Ocsp;

namespace BELVITRA.services
{
    /// <summary>
    /// Holds no per-request state of its own; each call reads the current request through the
    /// injected accessor and builds its own parameters and response.
    /// </summary>
    public class quotation
    {
        /// <summary>
        /// Supplies the current HTTP request, whose guid header every method uses as the AES key
        /// for the payload.
        /// </summary>
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Database helper used for user lookups, quote reads and writes, audit transactions and
        /// notifications.
        /// </summary>
        private dbServices ds = new dbServices();
        /// <summary>
        /// Crypto helper providing the AES decryption, the hashing and the private-key decryption
        /// behind the signature check.
        /// </summary>
        decryptService cm = new decryptService();
        private readonly Dictionary<string, string> jwt_config = new Dictionary<string, string>();
        private Microsoft.Extensions.Configuration.IConfiguration appsettings = new
Microsoft.Extensions.Configuration.ConfigurationBuilder()
.AddJsonFile($"appsettings.json").Build();
        public quotation(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;

        }

        /// <summary>
        /// Creates a new quote in STATUS 0 for a patient's appointment. It records an audit
        /// transaction under role 6, inserts the row with that transaction id in T_ID, and notifies
        /// the user in PHAR_U_ID with the new row's id.
        /// </summary>
        public async System.Threading.Tasks.Task<responseData> sendQuotes(requestData req)
        {
            responseData resData = new responseData();
            // rCode starts at 0 and is overwritten only on the failure paths or the explicit
            // success path.
            resData.rData["rCode"] = 0;
            resData.eventID = req.eventID;
            try
            {
                // A missing encData key, or a missing guid header below, throws inside the try and
                // comes back as rCode 105.
                string encData = req.addInfo["encData"].ToString();
                var guid = _httpContextAccessor.HttpContext.Request.Headers["guid"].ToString();
                string decData = cm.AESDecrypt(guid, encData);
                // Parsing does not change decData, so the hash below is taken over the same exact
                // plaintext the client sent.
                var DAT = JObject.Parse(decData);
                var param11 = new MySqlParameter[]
                  {
                  new MySqlParameter("@U_ID",DAT["uId"])
                  };
                var query11 = "SELECT * FROM velrarel.m_com_users where  U_ID=@U_ID";
                var result11 = ds.ExecuteSQLName(query11, param11);
                // Takes the first row of the first result set; when uId matches no user, this
                // indexing fails and the catch block returns 105.
                var C_U_KEY = result11[0][0]["_KEY"].ToString();
                // The client must send encHashData, a hash of the plaintext that can be decrypted
                // with the user's stored key; only a matching pair lets the request through.
                var hash = cm.getHash(decData);
                string encHashData = req.addInfo["encHashData"].ToString();
                string decryptHash = cm.decryptWithPrivateKey(encHashData, C_U_KEY);
                // The comparison ignores case, so upper- and lower-case renderings of the same
                // hash still match.
                if (String.Compare(hash, decryptHash, true) != 0)
                {
                    // The transport status stays 200; callers must read rCode 101 to detect the
                    // failed check.
                    resData.rStatus = 200;
                    resData.rData["rCode"] = 101;
                    resData.rData["rMessage"] = "Your session has been expire please login Again.";
                    return resData;
                }
                Dictionary<string, object> reqx1 = new Dictionary<string, object>();
                reqx1.Add("roleId", 6);
                reqx1.Add("uId", DAT["uId"]);
                reqx1.Add("AUDIT_REMARKS", "");
                reqx1.Add("EVENT", "ADD_ENTRY");
                // Returns the id of the new audit transaction, which is written into the quote's
                // T_ID column so the insert can be traced back to this action.
                var T_ID = ds.commonAuditTrans(reqx1);
                var param = new MySqlParameter[]
                    {
                   new MySqlParameter("@pharmacyId",DAT["pharmacyId"]),
                   new MySqlParameter("@patId",DAT["patId"]),
                   new MySqlParameter("@apptId",DAT["apptId"]),
                   new MySqlParameter("@medicine",DAT["medicine"]),
                    new MySqlParameter("@GEOLOCATION",DAT["geolocation"]),
                   new MySqlParameter("@status",(object)0),
                    };
                var query1 = $"INSERT INTO velrarel.e_pharmacy_quotes(PHARMACY_ID,PAT_ID,APPT_ID,T_ID,MEDICINE,STATUS,GEOLOCATION) values(@pharmacyId,@patId,@apptId,{T_ID},@medicine,@status,@GEOLOCATION)";
                var result1 = ds.ExecuteInsertAndGetLastId(query1, param);
                Dictionary<string, dynamic> reqx = new Dictionary<string, dynamic>();
                reqx.Add("_event_category", "New Quotation Received");
                reqx.Add("_event_category_record_id", result1);
                // The recipient is taken from the payload, not looked up from pharmacyId.
                reqx.Add("_to_user_id", DAT["PHAR_U_ID"]);
                reqx.Add("_by_user_id", DAT["uId"]);
                ds.commonFunction(reqx);
                resData.rData["rCode"] = 0;
                resData.rData["rMessage"] = "Send Quotation Successfully";

            }
            catch (Exception e)
            {
                resData.rData["rCode"] = 105;
                resData.rData["rData"] = errors.err[105] + Environment.NewLine + e.Message;
            }
            return resData;
        }

        /// <summary>
        /// Lists every quote addressed to the caller's pharmacy, each combined with the patient's
        /// contact and address details and a district and state looked up from the patient's
        /// pincode.
        /// </summary>
        public async System.Threading.Tasks.Task<responseData> getQuotesRequest(requestData req)
        {
            responseData resData = new responseData();
            resData.rData["rCode"] = 0;
            resData.eventID = req.eventID;
            try
            {
                string encData = req.addInfo["encData"].ToString();
                var guid = _httpContextAccessor.HttpContext.Request.Headers["guid"].ToString();
                string decData = cm.AESDecrypt(guid, encData);
                var DAT = JObject.Parse(decData);
                var param11 = new MySqlParameter[]
                  {
                  new MySqlParameter("@U_ID",DAT["uId"])
                  };
                var query11 = "SELECT * FROM velrarel.m_com_users where  U_ID=@U_ID";
                var result11 = ds.ExecuteSQLName(query11, param11);
                var C_U_KEY = result11[0][0]["_KEY"].ToString();
                var hash = cm.getHash(decData);
                string encHashData = req.addInfo["encHashData"].ToString();
                string decryptHash = cm.decryptWithPrivateKey(encHashData, C_U_KEY);
                if (String.Compare(hash, decryptHash, true) != 0)
                {
                    resData.rStatus = 200;
                    resData.rData["rCode"] = 101;
                    resData.rData["rMessage"] = "Your session has been expire please login Again.";
                    return resData;
                }
                // Only a user whose ROLE_ID equals 9 and whose F_ID equals the requested
                // pharmacyId may list. Equals(9) compares the boxed column value with a boxed int,
                // so it matches only when the column comes back as an int.
                if (!result11[0][0]["ROLE_ID"].Equals(9) || result11[0][0]["F_ID"].ToString() != DAT["pharmacyId"].ToString())
                {
                    resData.rData["rCode"] = 1;
                    resData.rStatus = 100;
                    resData.rData["Error"] = "Payload Is Incorrect";
                    return resData;
                }
                List<Dictionary<string, dynamic>> finalList = new List<Dictionary<string, dynamic>>();
                var pData = new MySqlParameter[]
                    {
                   new MySqlParameter("@pharmacyId",DAT["pharmacyId"]),
                    };
                // The inner joins need a role-6 user whose F_ID is the quote's PAT_ID and a
                // matching m_patients row; a quote missing either is left out of the list.
                var getqR = @"  select m_patients.U_ID as P_U_ID,phar.*,m_com_users.FULL_NAME,m_com_users.MOBILE_NO,m_com_users.EMAIL_ID,m_patients.GENDER,m_patients.IMAGE,m_patients.PINCODE,m_patients.ADDRESS_LINE_1,m_patients.ADDRESS_LINE_2,m_com_users.fcmToken
                from e_pharmacy_quotes phar
                INNER JOIN m_com_users ON m_com_users.F_ID = phar.PAT_ID and m_com_users.ROLE_ID=6
                INNER JOIN m_patients ON m_patients.P_ID =phar.PAT_ID
                where phar.PHARMACY_ID=@pharmacyId";
                var quotes = ds.ExecuteSQLName(getqR, pData);
                // A null result is reported as a bad payload, whereas an empty result set falls
                // through and yields an empty list.
                if (quotes == null)
                {
                    resData.rData["rCode"] = 1;
                    resData.rStatus = 100;
                    resData.rData["Error"] = "Payload Is Incorrect";
                    return resData;
                }
                // Runs one extra pincode query for each quote, so a pharmacy with n quotes costs
                // n+1 queries.
                for (int i = 0; i < quotes[0].Length; i++)
                {
                    var pData1 = new MySqlParameter[]
                    {
                   new MySqlParameter("@pinCode",quotes[0][i]["PINCODE"]),
                    };
                    // Grouping plus limit 1 leaves at most one row per pincode, so each quote gets
                    // a single district and state.
                    var getqR1 = @"SELECT pin.PINCODES, m_districts.district_name, m_states.state_name
                            FROM m_pincodes pin
                            LEFT JOIN m_districts ON m_districts.district_id = pin.district_id
                            LEFT JOIN m_states ON m_states.state_id = m_districts.state_id
                            WHERE pin.PINCODES =@pinCode
                            GROUP BY pin.PINCODES, m_districts.district_name, m_states.state_name limit 1";
                    // executeSQL rows are read by position: index 1 is district_name and index 2
                    // is state_name, following the SELECT order.
                    var place = ds.executeSQL(getqR1, pData1);
                    Dictionary<string, dynamic> quote = new Dictionary<string, dynamic>();
                    quote.Add("fcmToken", quotes[0][i]["fcmToken"]);    
                    quote.Add("P_U_ID", quotes[0][i]["P_U_ID"]);    
                    quote.Add("ID", quotes[0][i]["ID"]);
                    quote.Add("T_ID", quotes[0][i]["T_ID"]);
                    quote.Add("PHARMACY_ID", quotes[0][i]["PHARMACY_ID"]);
                    quote.Add("PAT_ID", quotes[0][i]["PAT_ID"]);
                    quote.Add("APPT_ID", quotes[0][i]["APPT_ID"]);
                    quote.Add("MEDICINE", quotes[0][i]["MEDICINE"]);
                    // PHARMA_T_ID and AMOUNT are turned into strings, while the other fields are
                    // passed on as returned.
                    quote.Add("PHARMA_T_ID", quotes[0][i]["PHARMA_T_ID"].ToString());
                    quote.Add("GEOLOCATION", quotes[0][i]["GEOLOCATION"]);
                    quote.Add("AMOUNT", quotes[0][i]["AMOUNT"].ToString());
                    quote.Add("REMARKS", quotes[0][i]["REMARKS"]);
                    quote.Add("FULL_NAME", quotes[0][i]["FULL_NAME"]);
                    quote.Add("MOBILE_NO", quotes[0][i]["MOBILE_NO"]);
                    quote.Add("EMAIL_ID", quotes[0][i]["EMAIL_ID"]);
                    quote.Add("PIC", quotes[0][i]["IMAGE"]);
                    quote.Add("GENDER", quotes[0][i]["GENDER"]);
                    quote.Add("PIN_CODE", quotes[0][i]["PINCODE"]);
                    // When the pincode is not in m_pincodes, FirstOrDefault gives null and both
                    // districtname and stateName become null, not an error.
                    quote.Add("districtname", place[0].FirstOrDefault()?[1]);
                    quote.Add("stateName", place[0].FirstOrDefault()?[2]);
                    quote.Add("ADDRESS_1", quotes[0][i]["ADDRESS_LINE_1"]);
                    quote.Add("ADDRESS_2", quotes[0][i]["ADDRESS_LINE_2"]);
                    quote.Add("STATUS", quotes[0][i]["STATUS"]);

                    finalList.Add(quote);
                }
                // The list is stored under rData, so a pharmacy with no quotes gets an empty list
                // with rCode 0.
                resData.rData["rData"] = finalList;
            }
            catch (Exception e)
            {
                resData.rData["rCode"] = 105;
                resData.rData["rData"] = errors.err[105] + Environment.NewLine + e.Message;
            }
            return resData;
        }

        /// <summary>
        /// Answers a quote: sets AMOUNT and REMARKS, moves STATUS to 1, and stores a fresh audit
        /// transaction id in PHARMA_T_ID, leaving T_ID from creation unchanged. It then notifies
        /// the user in P_U_ID.
        /// </summary>
        public async System.Threading.Tasks.Task<responseData> quoteUpdate(requestData req)
        {
            responseData resData = new responseData();
            resData.rData["rCode"] = 0;
            resData.eventID = req.eventID;
            try
            {
                string encData = req.addInfo["encData"].ToString();
                var guid = _httpContextAccessor.HttpContext.Request.Headers["guid"].ToString();
                string decData = cm.AESDecrypt(guid, encData);
                var DAT = JObject.Parse(decData);
                var param11 = new MySqlParameter[]
                  {
                  new MySqlParameter("@U_ID",DAT["uId"])
                  };
                var query11 = "SELECT * FROM velrarel.m_com_users where  U_ID=@U_ID";
                var result11 = ds.ExecuteSQLName(query11, param11);
                var C_U_KEY = result11[0][0]["_KEY"].ToString();
                var hash = cm.getHash(decData);
                string encHashData = req.addInfo["encHashData"].ToString();
                string decryptHash = cm.decryptWithPrivateKey(encHashData, C_U_KEY);
                if (String.Compare(hash, decryptHash, true) != 0)
                {
                    resData.rStatus = 200;
                    resData.rData["rCode"] = 101;
                    resData.rData["rMessage"] = "Your session has been expire please login Again.";
                    return resData;
                }
                // isPartyToQuote accepts either the patient or the pharmacy on the quote; anyone
                // else gets the bad-payload response before any audit entry is written.
                if (!isPartyToQuote(result11[0][0], DAT["ID"]))
                {
                    resData.rData["rCode"] = 1;
                    resData.rStatus = 100;
                    resData.rData["Error"] = "Payload Is Incorrect";
                    return resData;
                }
                Dictionary<string, object> reqx1 = new Dictionary<string, object>();
                // The audit entry is always recorded under role 9, whatever the caller's own role.
                reqx1.Add("roleId", 9);
                reqx1.Add("uId", DAT["uId"]);
                reqx1.Add("EVENT", "ADD_ENTRY");
                reqx1.Add("AUDIT_REMARKS", "");
                var T_ID = ds.commonAuditTrans(reqx1);
                var pData = new MySqlParameter[]
                    {
                   new MySqlParameter("@ID",DAT["ID"]),
                   new MySqlParameter("@AMOUNT",DAT["AMOUNT"]),
                   new MySqlParameter("@REMARKS",DAT["REMARKS"]),
                   new MySqlParameter("@status",1),
                    };
                var updateqR = $"update velrarel.e_pharmacy_quotes set AMOUNT=@AMOUNT,PHARMA_T_ID={T_ID},REMARKS=@REMARKS,STATUS=@status where ID=@ID";
                var updated = ds.executeSQL(updateqR, pData);
                // Only a null result counts as failure; an ID that updates no rows is not caught
                // here.
                if (updated == null)
                {
                    resData.rData["rCode"] = 1;
                    resData.rStatus = 100;
                    resData.rData["Error"] = "Payload Is Incorrect";
                    return resData;
                }
                Dictionary<string, dynamic> reqx = new Dictionary<string, dynamic>();
                // Uses the same event category text as quote creation, so the recipient sees both
                // through the same notification category.
                reqx.Add("_event_category", "New Quotation Received");
                reqx.Add("_event_category_record_id", DAT["ID"]);
                reqx.Add("_to_user_id", DAT["P_U_ID"]);
                reqx.Add("_by_user_id", DAT["uId"]);
                ds.commonFunction(reqx);

                resData.rData["rCode"] = 0;
                resData.rData["rMessage"] = "Send Quotation Successfully";

            }
            catch (Exception e)
            {
                resData.rData["rCode"] = 105;
                resData.rData["rData"] = errors.err[105] + Environment.NewLine + e.Message;
            }

            return resData;
        }

        /// <summary>
        /// Rejects a quote by setting STATUS to 4. The branch depends on whether the client already
        /// holds an audit transaction id in tId.
        /// </summary>
        public async System.Threading.Tasks.Task<responseData> quoteReject(requestData req)
        {
            responseData resData = new responseData();
            resData.rData["rCode"] = 0;
            resData.eventID = req.eventID;
            try
            {
                string encData = req.addInfo["encData"].ToString();
                var guid = _httpContextAccessor.HttpContext.Request.Headers["guid"].ToString();
                string decData = cm.AESDecrypt(guid, encData);
                // The payload is read as string pairs, so every key used below, including tId and
                // AuditRemarks, must be present; a missing key throws KeyNotFoundException and
                // returns 105.
                var DAT = JsonConvert.DeserializeObject<Dictionary<string, string>>(decData);
                var param11 = new MySqlParameter[]
                  {
                  new MySqlParameter("@U_ID",DAT["uId"])
                  };
                var query11 = "SELECT * FROM velrarel.m_com_users where  U_ID=@U_ID";
                var result11 = ds.ExecuteSQLName(query11, param11);
                var C_U_KEY = result11[0][0]["_KEY"].ToString();
                var hash = cm.getHash(decData);
                string encHashData = req.addInfo["encHashData"].ToString();
                string decryptHash = cm.decryptWithPrivateKey(encHashData, C_U_KEY);
                if (String.Compare(hash, decryptHash, true) != 0)
                {
                    resData.rStatus = 200;
                    resData.rData["rCode"] = 101;
                    resData.rData["rMessage"] = "Your session has been expire please login Again.";
                    return resData;
                }
                // Checks party membership before either branch, so an outsider can neither create
                // nor update an audit entry.
                if (!isPartyToQuote(result11[0][0], DAT["ID"]))
                {
                    resData.rData["rCode"] = 1;
                    resData.rStatus = 100;
                    resData.rData["Error"] = "Payload Is Incorrect";
                    return resData;
                }
                // Empty tId: a new audit transaction is created and its id is written into
                // PHARMA_T_ID. Example: tId "" with ID "40" leads to a new transaction id N and
                // the update sets PHARMA_T_ID=N and STATUS=4 on quote 40.
                if (DAT["tId"].ToString().Equals(""))
                {
                    Dictionary<string, object> reqx = new Dictionary<string, object>();
                    reqx.Add("roleId", 9);
                    reqx.Add("uId", DAT["uId"]);
                    reqx.Add("EVENT", "ADD_ENTRY");
                    reqx.Add("AUDIT_REMARKS", DAT["AuditRemarks"]);
                    var T_ID = ds.commonAuditTrans(reqx);
                    var pData = new MySqlParameter[]
                        {
                   new MySqlParameter("@ID",DAT["ID"]),
                   new MySqlParameter("@status",4),
                        };
                    var updateqR = $"update velrarel.e_pharmacy_quotes set PHARMA_T_ID={T_ID},STATUS=@status where ID=@ID";
                    var updated = ds.executeSQL(updateqR, pData);
                    if (updated == null)
                    {
                        resData.rData["rCode"] = 1;
                        resData.rStatus = 100;
                        resData.rData["Error"] = "Payload Is Incorrect";
                        return resData;
                    }
                    // This branch sends no notification; only the branch that reuses an existing
                    // transaction notifies P_U_ID.
                    resData.rData["rCode"] = 0;
                    resData.rData["rMessage"] = "Refused Quotation";

                }
                else
                {
                    // Non-empty tId: the existing audit transaction is updated with the new
                    // remarks, and PHARMA_T_ID stays as it was.
                    Dictionary<string, object> reqx = new Dictionary<string, object>();
                    reqx.Add("roleId", 9);
                    reqx.Add("tId", DAT["tId"]);
                    reqx.Add("uId", DAT["uId"]);
                    reqx.Add("EVENT", "UPDATE_ENTRY");
                    reqx.Add("AUDIT_REMARKS", DAT["AuditRemarks"]);
                    ds.commonAuditTrans(reqx);
                    var pData = new MySqlParameter[]
                        {
                   new MySqlParameter("@ID",DAT["ID"]),
                   new MySqlParameter("@status",4),
                        };
                    // Only STATUS changes here, since the quote already refers to the audit
                    // transaction passed in tId.
                    var updateqR = $"update velrarel.e_pharmacy_quotes set STATUS=@status where ID=@ID";
                    var updated = ds.executeSQL(updateqR, pData);
                    if (updated == null)
                    {
                        resData.rData["rCode"] = 1;
                        resData.rStatus = 100;
                        resData.rData["Error"] = "Payload Is Incorrect";
                        return resData;
                    }
                    Dictionary<string, dynamic> reqx2 = new Dictionary<string, dynamic>();
                    reqx2.Add("_event_category", "Quotation Rejected");
                    reqx2.Add("_event_category_record_id", DAT["ID"]);
                    reqx2.Add("_to_user_id", DAT["P_U_ID"]);
                    reqx2.Add("_by_user_id", DAT["uId"]);
                    ds.commonFunction(reqx2);
                    resData.rData["rCode"] = 0;
                    resData.rData["rMessage"] = "Refused Quotation";
                }

            }
            catch (Exception e)
            {
                resData.rData["rCode"] = 105;
                resData.rData["rData"] = errors.err[105] + Environment.NewLine + e.Message;
            }
            return resData;
        }

        /// <summary>
        /// Sets a quote's STATUS to whatever value the client sends in Status. It updates the
        /// existing audit transaction tId and notifies P_U_ID, using AuditRemarks as the event
        /// category.
        /// </summary>
        public async System.Threading.Tasks.Task<responseData> QuotationStatus(requestData req)
        {
            responseData resData = new responseData();
            resData.rData["rCode"] = 0;
            resData.eventID = req.eventID;
            try
            {
                string encData = req.addInfo["encData"].ToString();
                var guid = _httpContextAccessor.HttpContext.Request.Headers["guid"].ToString();
                string decData = cm.AESDecrypt(guid, encData);
                // As in quoteReject, all values are strings, so Status is bound as a string and
                // converted by MySQL when written to the column.
                var DAT = JsonConvert.DeserializeObject<Dictionary<string, string>>(decData);
                var param11 = new MySqlParameter[]
                  {
                  new MySqlParameter("@U_ID",DAT["uId"])
                  };
                var query11 = "SELECT * FROM velrarel.m_com_users where  U_ID=@U_ID";
                var result11 = ds.ExecuteSQLName(query11, param11);
                var C_U_KEY = result11[0][0]["_KEY"].ToString();
                var hash = cm.getHash(decData);
                string encHashData = req.addInfo["encHashData"].ToString();
                string decryptHash = cm.decryptWithPrivateKey(encHashData, C_U_KEY);
                if (String.Compare(hash, decryptHash, true) != 0)
                {
                    resData.rStatus = 200;
                    resData.rData["rCode"] = 101;
                    resData.rData["rMessage"] = "Your session has been expire please login Again.";
                    return resData;
                }
                if (!isPartyToQuote(result11[0][0], DAT["ID"]))
                {
                    resData.rData["rCode"] = 1;
                    resData.rStatus = 100;
                    resData.rData["Error"] = "Payload Is Incorrect";
                    return resData;
                }
                Dictionary<string, object> reqx = new Dictionary<string, object>();
                reqx.Add("roleId", 9);
                reqx.Add("uId", DAT["uId"]);
                // tId is passed through as given; an UPDATE_ENTRY is always issued, with no branch
                // for an empty value.
                reqx.Add("tId", DAT["tId"]);
                reqx.Add("AUDIT_REMARKS", DAT["AuditRemarks"]);
                reqx.Add("EVENT", "UPDATE_ENTRY");
                ds.commonAuditTrans(reqx);
                var pData = new MySqlParameter[]
                    {
                   new MySqlParameter("@ID",DAT["ID"]),
                   new MySqlParameter("@status",DAT["Status"]),
                    };
                var updateqR = $"update velrarel.e_pharmacy_quotes set STATUS=@status where ID=@ID";
                var updated = ds.executeSQL(updateqR, pData);
                if (updated == null)
                {
                    resData.rData["rCode"] = 1;
                    resData.rStatus = 100;
                    resData.rData["Error"] = "Payload Is Incorrect";
                    return resData;
                }
                Dictionary<string, dynamic> reqx2 = new Dictionary<string, dynamic>();
                // The audit remarks double as the notification category, so the client-chosen text
                // is what the recipient sees as the event type.
                reqx2.Add("_event_category", DAT["AuditRemarks"]);
                reqx2.Add("_event_category_record_id", DAT["ID"]);
                reqx2.Add("_to_user_id", DAT["P_U_ID"]);
                reqx2.Add("_by_user_id", DAT["uId"]);
                ds.commonFunction(reqx2);
                resData.rData["rCode"] = 0;
                resData.rData["rMessage"] = "Status Changed";
            }
            catch (Exception e)
            {
                resData.rData["rCode"] = 105;
                resData.rData["rData"] = errors.err[105] + Environment.NewLine + e.Message;
            }
            return resData;
        }

        // Whether the user is the patient (role 6) or the pharmacy (role 9) of quote ID.
        private bool isPartyToQuote(Dictionary<string, object> user, object ID)
        {
            // ROLE_ID and F_ID come from the caller's own user row, not the payload, so membership
            // rests on the stored account.
            var pData = new MySqlParameter[]
                {
               new MySqlParameter("@ID",ID),
               new MySqlParameter("@ROLE_ID",user["ROLE_ID"]),
               new MySqlParameter("@F_ID",user["F_ID"]),
                };
            // The role test runs inside SQL on the bound parameter, so only roles 6 and 9 can ever
            // match. Example: a user with ROLE_ID 9 and F_ID 12 matches quote 40 only if its
            // PHARMACY_ID is 12.
            var query = "SELECT ID FROM velrarel.e_pharmacy_quotes where ID=@ID and ((@ROLE_ID=6 and PAT_ID=@F_ID) or (@ROLE_ID=9 and PHARMACY_ID=@F_ID))";
            var result = ds.executeSQL(query, pData);
            // True when the first result set holds at least one row; a null result or an empty set
            // gives false.
            return result != null && result[0].Length > 0;
        }
    }
}
