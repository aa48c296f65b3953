using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BELVITRA.services;

namespace BELVITRA.tests
{
    // The service as Program.cs joins it, on the database that appsettings.json names, with a patient and their place.
    public class service : WebApplicationFactory<Program>
    {
        private readonly dbServices ds = new dbServices();
        private readonly RSA rsa = RSA.Create(2048);
        public readonly long patientId, patientUser;

        public service()
        {
            long state = run("insert into m_states(state_name) values('Kerala')");
            long district = run("insert into m_districts(district_name,state_id) values('Ernakulam',@p0)", state);
            run("insert into m_pincodes(PINCODES,district_id) values(@p0,@p1)", "T" + district, district);
            patientUser = run("insert into m_com_users(ROLE_ID,FULL_NAME,MOBILE_NO,EMAIL_ID,fcmToken,_KEY) values(6,'Asha','9000000001','asha@example.com','fcm-asha',@p0)", rsa.ExportRSAPrivateKeyPem());
            patientId = run("insert into m_patients(U_ID,GENDER,IMAGE,PINCODE,ADDRESS_LINE_1,ADDRESS_LINE_2) values(@p0,'F','asha.png',@p1,'1 Main Road','Kochi')", patientUser, "T" + district);
            run("update m_com_users set F_ID=@p0 where U_ID=@p1", patientId, patientUser);
        }

        // A new pharmacy user; its U_ID serves as its pharmacyId, which its F_ID names.
        public long pharmacy()
        {
            long id = run("insert into m_com_users(ROLE_ID,FULL_NAME,_KEY) values(9,'Pharmacy',@p0)", rsa.ExportRSAPrivateKeyPem());
            run("update m_com_users set F_ID=U_ID where U_ID=@p0", id);
            return id;
        }

        // The patient asks the pharmacy for a quote; returns the answer and the quote's ID.
        public async Task<(JObject answer, long id)> quote(long pharmacy)
        {
            JObject answer = await post("sendQuotes", new { uId = patientUser, pharmacyId = pharmacy, patId = patientId, apptId = 31, medicine = "Paracetamol 500mg x10", geolocation = "9.93,76.26", PHAR_U_ID = pharmacy });
            return (answer, Convert.ToInt64(row("select max(ID) from e_pharmacy_quotes where PHARMACY_ID=@p0", pharmacy)[0]));
        }

        // Sends body as a client does: AES under the guid's SHA-256, and the JSON's hash under the user's public key.
        public async Task<JObject> post(string route, object body, bool matchingHash = true)
        {
            string json = JsonConvert.SerializeObject(body);
            string guid = Guid.NewGuid().ToString();
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(guid));
            byte[] encData = aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(json), aes.IV)).ToArray();
            string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(matchingHash ? json : json + " ")));
            byte[] encHashData = rsa.Encrypt(Encoding.UTF8.GetBytes(hash), RSAEncryptionPadding.Pkcs1);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/quotation/" + route);
            request.Headers.Add("guid", guid);
            request.Content = JsonContent.Create(new { eventID = "e1", addInfo = new { encData = Convert.ToBase64String(encData), encHashData = Convert.ToBase64String(encHashData) } });
            HttpResponseMessage response = await CreateClient().SendAsync(request);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        // The first row of a query, or null.
        public object[] row(string query, params object[] args)
        {
            return ds.executeSQL(query, parameters(args))[0].FirstOrDefault();
        }

        // Runs a statement; returns the id of the row it inserted.
        public long run(string query, params object[] args)
        {
            return ds.ExecuteInsertAndGetLastId(query, parameters(args));
        }

        private static MySqlParameter[] parameters(object[] args)
        {
            return args.Select((arg, i) => new MySqlParameter("@p" + i, arg)).ToArray();
        }
    }
}
