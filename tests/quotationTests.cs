/*
 * Integration tests that call the five quotation routes through the service fixture, which
 * encrypts each body as a client would and holds one patient for the whole class. Each test makes
 * its own pharmacy and quotes, so lookups stay per test. Each then checks the JSON answer and the
 * rows in e_pharmacy_quotes, e_audit_trans and e_notifications. The STATUS values they pin are 0
 * after sendQuotes, 1 after quoteUpdate, 4 after quoteReject and the requested value after
 * QuotationStatus.
 */
using BELVITRA.models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELVITRA.tests
{
    /// <summary>
    /// xUnit builds one service per test class, so the patient rows are inserted once and shared by
    /// every test here.
    /// </summary>
    public class quotationTests : IClassFixture<service>
    {
        private readonly service app;

        public quotationTests(service app)
        {
            this.app = app;
        }

        [Fact]
        public async Task sendQuotes_stores_the_quote_with_a_new_audit_row_and_notifies_the_pharmacy()
        {
            long pharmacy = app.pharmacy();
            var (answer, id) = await app.quote(pharmacy);

            Assert.Equal(0, (int)answer["rData"]["rCode"]);
            Assert.Equal("Send Quotation Successfully", (string)answer["rData"]["rMessage"]);
            // MySQL INT reads back as Int32 and TINYINT as sbyte, hence the casts in the expected
            // arrays.
            object[] quote = app.row("select PAT_ID,APPT_ID,MEDICINE,STATUS,GEOLOCATION,T_ID,PHARMA_T_ID from e_pharmacy_quotes where ID=@p0", id);
            Assert.Equal(new object[] { (int)app.patientId, 31, "Paracetamol 500mg x10", (sbyte)0, "9.93,76.26" }, quote[..5]);
            // PHARMA_T_ID stays NULL until the pharmacy answers.
            Assert.Equal(DBNull.Value, quote[6]);
            // T_ID points to a fresh audit row written under role 6, the role the fixture gives
            // the patient.
            Assert.Equal(new object[] { 6, (int)app.patientUser, "ADD_ENTRY" }, app.row("select ROLE_ID,U_ID,EVENT from e_audit_trans where T_ID=@p0", quote[5]));
            // The notification goes to the pharmacy's U_ID, which pharmacy() also uses as its
            // pharmacyId.
            Assert.Equal(new object[] { "New Quotation Received", (int)pharmacy, (int)app.patientUser }, app.row("select EVENT_CATEGORY,TO_USER_ID,BY_USER_ID from e_notifications where EVENT_CATEGORY_RECORD_ID=@p0", id));
        }

        [Fact]
        public async Task getQuotesRequest_lists_every_quote_of_the_pharmacy_to_its_own_user_with_the_patient_and_their_place()
        {
            long pharmacy = app.pharmacy();
            long first = (await app.quote(pharmacy)).id, second = (await app.quote(pharmacy)).id;
            // This patient's PINCODE matches no m_pincodes row, so it has no district or state.
            long unknownPlace = app.run("insert into m_patients(PINCODE) values('none')");
            app.run("insert into m_com_users(ROLE_ID,F_ID) values(6,@p0)", unknownPlace);
            // Inserted directly, bypassing sendQuotes, to check that the listing keeps quotes
            // whose place lookup finds nothing.
            long third = app.run("insert into e_pharmacy_quotes(PHARMACY_ID,PAT_ID) values(@p0,@p1)", pharmacy, unknownPlace);

            JObject answer = await app.post("getQuotesRequest", new { uId = pharmacy, pharmacyId = pharmacy });

            Assert.Equal(0, (int)answer["rData"]["rCode"]);
            JArray quotes = (JArray)answer["rData"]["rData"];
            // Ordered before comparing because the answer's order is not pinned.
            Assert.Equal(new[] { first, second, third }, quotes.Select(q => (long)q["ID"]).Order());
            Assert.Equal(JTokenType.Null, quotes.Single(q => (long)q["ID"] == third)["districtname"].Type);
            JToken quote = quotes[0];
            Assert.Equal(app.patientUser, (long)quote["P_U_ID"]);
            // Unanswered AMOUNT and PHARMA_T_ID come back as empty strings, while REMARKS below
            // stays JSON null; PIC and ADDRESS_1/ADDRESS_2 carry the patient's IMAGE and
            // ADDRESS_LINE values.
            Assert.Equal(new[] { "Asha", "9000000001", "asha@example.com", "fcm-asha", "F", "asha.png", "1 Main Road", "Kochi", "Ernakulam", "Kerala", "", "" },
                new[] { "FULL_NAME", "MOBILE_NO", "EMAIL_ID", "fcmToken", "GENDER", "PIC", "ADDRESS_1", "ADDRESS_2", "districtname", "stateName", "AMOUNT", "PHARMA_T_ID" }.Select(name => (string)quote[name]));
            Assert.Equal(JTokenType.Null, quote["REMARKS"].Type);

            // A different pharmacy user asking for this pharmacyId is refused and gets no rData.
            JObject other = await app.post("getQuotesRequest", new { uId = app.pharmacy(), pharmacyId = pharmacy });
            Assert.Equal("Payload Is Incorrect", (string)other["rData"]["Error"]);
            Assert.Null(other["rData"]["rData"]);
        }

        [Fact]
        public async Task quoteUpdate_answers_the_quote_with_a_new_audit_row_and_notifies_the_patient()
        {
            long pharmacy = app.pharmacy();
            long id = (await app.quote(pharmacy)).id;

            // Numbers are sent unquoted here; AMOUNT as the string 150.50 is stored as the decimal
            // 150.50m.
            JObject answer = await app.post("quoteUpdate", new { uId = pharmacy, ID = id, AMOUNT = "150.50", REMARKS = "In stock", P_U_ID = app.patientUser });

            Assert.Equal(0, (int)answer["rData"]["rCode"]);
            object[] quote = app.row("select AMOUNT,REMARKS,STATUS,PHARMA_T_ID from e_pharmacy_quotes where ID=@p0", id);
            Assert.Equal(new object[] { 150.50m, "In stock", (sbyte)1 }, quote[..3]);
            // PHARMA_T_ID now points to a new audit row under role 9, the fixture's pharmacy role,
            // written by the pharmacy user.
            Assert.Equal(new object[] { 9, (int)pharmacy, "ADD_ENTRY" }, app.row("select ROLE_ID,U_ID,EVENT from e_audit_trans where T_ID=@p0", quote[3]));
            Assert.NotNull(app.row("select ID from e_notifications where EVENT_CATEGORY_RECORD_ID=@p0 and TO_USER_ID=@p1 and BY_USER_ID=@p2", id, app.patientUser, pharmacy));
        }

        [Fact]
        public async Task quoteReject_without_tId_refuses_the_quote_under_a_new_audit_row()
        {
            long pharmacy = app.pharmacy();
            long id = (await app.quote(pharmacy)).id;

            // An empty tId selects the path that writes a new audit row instead of updating the
            // patient's.
            JObject answer = await app.post("quoteReject", new { uId = pharmacy.ToString(), ID = id.ToString(), tId = "", AuditRemarks = "Out of stock", P_U_ID = app.patientUser.ToString() });

            Assert.Equal("Refused Quotation", (string)answer["rData"]["rMessage"]);
            object[] quote = app.row("select STATUS,PHARMA_T_ID from e_pharmacy_quotes where ID=@p0", id);
            Assert.Equal((sbyte)4, quote[0]);
            Assert.Equal(new object[] { 9, (int)pharmacy, "ADD_ENTRY", "Out of stock" }, app.row("select ROLE_ID,U_ID,EVENT,AUDIT_REMARKS from e_audit_trans where T_ID=@p0", quote[1]));
            // This path writes no Quotation Rejected notification.
            Assert.Null(app.row("select ID from e_notifications where EVENT_CATEGORY_RECORD_ID=@p0 and EVENT_CATEGORY='Quotation Rejected'", id));
        }

        [Fact]
        public async Task quoteReject_with_tId_refuses_the_quote_updates_that_audit_row_and_notifies()
        {
            long pharmacy = app.pharmacy();
            long id = (await app.quote(pharmacy)).id;
            // The T_ID written by sendQuotes, the patient's audit row.
            object tId = app.row("select T_ID from e_pharmacy_quotes where ID=@p0", id)[0];

            JObject answer = await app.post("quoteReject", new { uId = pharmacy.ToString(), ID = id.ToString(), tId = tId.ToString(), AuditRemarks = "Too costly", P_U_ID = app.patientUser.ToString() });

            Assert.Equal("Refused Quotation", (string)answer["rData"]["rMessage"]);
            // PHARMA_T_ID stays NULL: with a tId the existing row is rewritten instead, now under
            // the pharmacy's U_ID and event UPDATE_ENTRY.
            Assert.Equal(new object[] { (sbyte)4, DBNull.Value }, app.row("select STATUS,PHARMA_T_ID from e_pharmacy_quotes where ID=@p0", id));
            Assert.Equal(new object[] { (int)pharmacy, "UPDATE_ENTRY", "Too costly" }, app.row("select U_ID,EVENT,AUDIT_REMARKS from e_audit_trans where T_ID=@p0", tId));
            Assert.NotNull(app.row("select ID from e_notifications where EVENT_CATEGORY_RECORD_ID=@p0 and EVENT_CATEGORY='Quotation Rejected' and TO_USER_ID=@p1", id, app.patientUser));
        }

        [Fact]
        public async Task QuotationStatus_sets_the_status_and_notifies_under_the_audit_remarks()
        {
            long pharmacy = app.pharmacy();
            long id = (await app.quote(pharmacy)).id;
            object tId = app.row("select T_ID from e_pharmacy_quotes where ID=@p0", id)[0];

            // The patient accepts with Status 2; P_U_ID names the pharmacy as the one to notify,
            // and the notification category repeats AuditRemarks.
            JObject answer = await app.post("QuotationStatus", new { uId = app.patientUser.ToString(), ID = id.ToString(), tId = tId.ToString(), Status = "2", AuditRemarks = "Quotation Accepted", P_U_ID = pharmacy.ToString() });

            Assert.Equal("Status Changed", (string)answer["rData"]["rMessage"]);
            Assert.Equal((sbyte)2, app.row("select STATUS from e_pharmacy_quotes where ID=@p0", id)[0]);
            Assert.Equal(new object[] { "UPDATE_ENTRY", "Quotation Accepted" }, app.row("select EVENT,AUDIT_REMARKS from e_audit_trans where T_ID=@p0", tId));
            Assert.NotNull(app.row("select ID from e_notifications where EVENT_CATEGORY_RECORD_ID=@p0 and EVENT_CATEGORY='Quotation Accepted' and TO_USER_ID=@p1", id, pharmacy));
        }

        [Theory]
        [InlineData("quoteUpdate")]
        [InlineData("quoteReject")]
        [InlineData("QuotationStatus")]
        public async Task a_user_who_is_not_party_to_the_quote_cannot_change_it(string route)
        {
            long id = (await app.quote(app.pharmacy())).id;

            // The caller is a brand-new pharmacy unrelated to the quote, and the body carries the
            // fields the other tests send to all three routes, so only the party check can refuse
            // it.
            JObject answer = await app.post(route, new { uId = app.pharmacy().ToString(), ID = id.ToString(), AMOUNT = "1.00", REMARKS = "Cheaper", tId = "", Status = "2", AuditRemarks = "Quotation Accepted", P_U_ID = app.patientUser.ToString() });

            Assert.Equal("Payload Is Incorrect", (string)answer["rData"]["Error"]);
            // STATUS 0 and a NULL AMOUNT show that no route changed the quote.
            Assert.Equal(new object[] { (sbyte)0, DBNull.Value }, app.row("select STATUS,AMOUNT from e_pharmacy_quotes where ID=@p0", id));
        }

        [Theory]
        [InlineData("sendQuotes")]
        [InlineData("getQuotesRequest")]
        [InlineData("quoteUpdate")]
        [InlineData("quoteReject")]
        [InlineData("QuotationStatus")]
        public async Task a_hash_that_does_not_match_answers_rCode_101(string route)
        {
            // With matchingHash false the client hashes the JSON plus a trailing space, so the
            // decrypted hash cannot match the body.
            JObject answer = await app.post(route, new { uId = app.patientUser.ToString() }, matchingHash: false);

            // The body's rStatus is 200 here, unlike the 100 of a rejected payload below; rCode
            // carries the failure.
            Assert.Equal(200, (int)answer["rStatus"]);
            Assert.Equal(101, (int)answer["rData"]["rCode"]);
        }

        [Fact]
        public async Task a_status_the_column_cannot_take_answers_payload_is_incorrect()
        {
            long id = (await app.quote(app.pharmacy())).id;

            // The text accepted is not a value the TINYINT STATUS column can hold, unlike the 2
            // sent above.
            JObject answer = await app.post("QuotationStatus", new { uId = app.patientUser.ToString(), ID = id.ToString(), tId = "0", Status = "accepted", AuditRemarks = "Quotation Accepted", P_U_ID = "0" });

            Assert.Equal(100, (int)answer["rStatus"]);
            Assert.Equal(1, (int)answer["rData"]["rCode"]);
            Assert.Equal("Payload Is Incorrect", (string)answer["rData"]["Error"]);
            Assert.Equal((sbyte)0, app.row("select STATUS from e_pharmacy_quotes where ID=@p0", id)[0]);
        }

        [Fact]
        public async Task a_request_missing_a_field_answers_rCode_105()
        {
            long id = (await app.quote(app.pharmacy())).id;

            // Leaves out tId and P_U_ID, fields quoteReject reads, unlike the empty tId accepted
            // above.
            JObject answer = await app.post("quoteReject", new { uId = app.patientUser.ToString(), ID = id.ToString(), AuditRemarks = "Too costly" });

            Assert.Equal(105, (int)answer["rData"]["rCode"]);
            Assert.StartsWith(errors.err[105], (string)answer["rData"]["rData"]);
            Assert.Equal((sbyte)0, app.row("select STATUS from e_pharmacy_quotes where ID=@p0", id)[0]);
        }
    }
}
